// Stand-in for the HTTP proxy toolkit (Com.HP.App.HPToolkit.HPProxy): builds LEDM requests and runs one
// HTTP/1.1 exchange with a device over an HPStream.
using System;
using System.IO;
using System.Text;
using Com.HP.App.HPToolkit.HPStreams;

namespace Com.HP.App.HPToolkit.HPProxy
{
  /// <summary>
  /// How an exchange with the device ended.
  /// </summary>
  public enum HttpProxyReturnValue
  {
    Success,
    SocketClosed,
    ReadException,
    WriteException
  }

  /// <summary>
  /// The text of an HTTP/1.1 request for a path on the device.
  /// </summary>
  public class HttpRequest
  {
    public enum MethodFilter
    {
      GET,
      POST,
      PUT,
      DELETE
    }

    public MethodFilter Method;
    public string Password;
    public string Body;
    private string _uri;

    public HttpRequest(string uri)
    {
      _uri = uri;
    }

    /// <summary>
    /// The request line, the headers (Basic authorization as admin when a password is set) and the body.
    /// </summary>
    public string Request
    {
      get
      {
        string body = Body ?? string.Empty;
        StringBuilder RV = new StringBuilder();
        RV.AppendFormat("{0} {1} HTTP/1.1\r\nHost: localhost\r\n", Method, _uri);
        if (Password != null)
        {
          RV.AppendFormat("Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + Password)));
        }
        RV.AppendFormat("Content-Length: {0}\r\n\r\n{1}", Encoding.UTF8.GetByteCount(body), body);
        return RV.ToString();
      }
    }
  }

  /// <summary>
  /// The status of a device's answer.
  /// </summary>
  public class HttpResponse
  {
    /// <summary>
    /// The status code as the device sent it, e.g. "200".
    /// </summary>
    public string ResponseCode;
  }

  /// <summary>
  /// Runs one request against a device and keeps its answer.
  /// </summary>
  public interface IHttpProxy
  {
    HttpResponse Response { get; }
    byte[] ResponseData { get; }
    string RawResponse { get; }
    string Location { get; }
    HttpProxyReturnValue DoRequest(HPStream stream, string request);
  }

  /// <summary>
  /// Writes a request, then reads the status, the headers and the body (by Content-Length, else to
  /// the end of the stream).
  /// </summary>
  public class HttpProxy : IHttpProxy
  {
    public HttpResponse Response { get; private set; }
    public byte[] ResponseData { get; private set; }
    public string RawResponse { get; private set; }
    public string Location { get; private set; }

    public HttpProxyReturnValue DoRequest(HPStream stream, string request)
    {
      Response = null;
      ResponseData = null;
      RawResponse = null;
      Location = null;
      try
      {
        byte[] bytes = Encoding.UTF8.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);
      }
      catch (Exception)
      {
        return HttpProxyReturnValue.WriteException;
      }

      MemoryStream received = new MemoryStream();
      byte[] buffer = new byte[8192];
      int bodyStart = -1;
      try
      {
        while (bodyStart < 0)
        {
          ReadInto(stream, received, buffer, buffer.Length, true);
          int end = Encoding.ASCII.GetString(received.GetBuffer(), 0, (int)received.Length).IndexOf("\r\n\r\n");
          bodyStart = end < 0 ? -1 : end + 4;
        }
        string[] lines = Encoding.ASCII.GetString(received.GetBuffer(), 0, bodyStart - 4).Split(new string[] { "\r\n" }, StringSplitOptions.None);
        Response = new HttpResponse { ResponseCode = lines[0].Split(' ')[1] };
        long length = -1;
        bool closing = false;
        for (int i = 1; i < lines.Length; i++)
        {
          int colon = lines[i].IndexOf(':');
          string name = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
          string value = lines[i].Substring(colon + 1).Trim();
          if (name == "content-length")
          {
            length = long.Parse(value);
          }
          else if (name == "location")
          {
            Location = value;
          }
          else if (name == "connection")
          {
            closing = value.Equals("close", StringComparison.OrdinalIgnoreCase);
          }
        }
        while (length < 0 || received.Length - bodyStart < length)
        {
          int wanted = length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, length - (received.Length - bodyStart));
          if (ReadInto(stream, received, buffer, wanted, length >= 0) == 0)
          {
            break;
          }
        }
        return closing ? HttpProxyReturnValue.SocketClosed : HttpProxyReturnValue.Success;
      }
      catch (Exception)
      {
        return HttpProxyReturnValue.ReadException;
      }
      finally
      {
        byte[] all = received.ToArray();
        RawResponse = Encoding.UTF8.GetString(all);
        if (Response != null)
        {
          ResponseData = new byte[all.Length - bodyStart];
          Array.Copy(all, bodyStart, ResponseData, 0, ResponseData.Length);
        }
      }
    }

    /// <summary>
    /// Reads once and adds it to what was received; 0 at the end of the stream, which throws while
    /// more is owed.
    /// </summary>
    private static int ReadInto(HPStream stream, MemoryStream received, byte[] buffer, int wanted, bool owed)
    {
      int read = stream.Read(buffer, 0, wanted);
      if (read == 0 && owed)
      {
        throw new IOException("the device closed the connection before its answer was complete");
      }
      received.Write(buffer, 0, read);
      return read;
    }
  }
}
