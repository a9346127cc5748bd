// Stand-in for the device stream toolkit (Com.HP.App.HPToolkit.HPStreams): a connection to a device
// over TCP.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Com.HP.App.HPToolkit.HPStreams
{
  /// <summary>
  /// A connection to a device.
  /// </summary>
  public abstract class HPStream
  {
    /// <summary>
    /// Reads what has arrived into the buffer; 0 when the device closed the connection.
    /// </summary>
    public abstract int Read(byte[] buffer, int offset, int count);

    public abstract void Write(byte[] buffer, int offset, int count);

    public abstract void Close();
  }

  /// <summary>
  /// A TCP connection to a device at an IPv4 or IPv6 address or a host name.
  /// </summary>
  public class TcpStream : HPStream
  {
    private TcpClient _client;
    private NetworkStream _stream;

    /// <summary>
    /// Connects within timeOut milliseconds (without limit when not positive); throws when it cannot.
    /// </summary>
    public TcpStream(string address, int port, int timeOut)
    {
      IPAddress ip;
      if (!IPAddress.TryParse(address, out ip))
      {
        ip = Dns.GetHostAddresses(address)[0];
      }
      int wait = timeOut > 0 ? timeOut : Timeout.Infinite;
      _client = new TcpClient(ip.AddressFamily);
      IAsyncResult connecting = _client.BeginConnect(ip, port, null, null);
      try
      {
        if (!connecting.AsyncWaitHandle.WaitOne(wait))
        {
          throw new TimeoutException(string.Format("no connection to {0} port {1} within {2} ms", address, port, timeOut));
        }
        _client.EndConnect(connecting);
      }
      catch (Exception)
      {
        _client.Close();
        throw;
      }
      _stream = _client.GetStream();
      _stream.ReadTimeout = wait;
      _stream.WriteTimeout = wait;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      return _stream.Read(buffer, offset, count);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      _stream.Write(buffer, offset, count);
    }

    public override void Close()
    {
      _client.Close();
    }
  }
}
