// Stand-in for the USB bus and the USB printer (Com.HP.App.HPUtility). The folder named by the
// environment variable USB_STANDIN_DIR is the bus: a file named after a USB port (e.g. USB001) means
// a printer is plugged into it and holds host:port of the printer stand-in that answers for it.
// Touching that file raises an interrupt; removing it unplugs the printer.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Com.HP.App.HPToolkit.HPStreams;

namespace Com.HP.App.HPUtility
{
  /// <summary>
  /// Streams and interrupts of the printers on the USB bus.
  /// </summary>
  public static class USBCompStreamsInterface
  {
    [DllImport("kernel32.dll")]
    private static extern IntPtr SetEvent(IntPtr eventHandle);

    /// <summary>
    /// The interrupt the calling thread opened: the port's file and its write time when opened.
    /// </summary>
    private class Interrupt
    {
      public string File;
      public DateTime Written;
      public volatile bool Closed;
    }

    [ThreadStatic]
    private static Interrupt _interrupt;
    private static int _interruptCount;

    /// <summary>
    /// True when a printer is plugged into the port.
    /// </summary>
    public static bool IsConnected(string portName)
    {
      string file = PortFile(portName);
      return file != null && File.Exists(file);
    }

    /// <summary>
    /// A stream to the printer on the port, or null when nothing is plugged in.
    /// </summary>
    public static HPStream OpenStream(string portName, int timeOut)
    {
      if (!IsConnected(portName))
      {
        return null;
      }
      string address = File.ReadAllText(PortFile(portName)).Trim();
      int colon = address.LastIndexOf(':');
      return new TcpStream(address.Substring(0, colon).Trim('[', ']'), int.Parse(address.Substring(colon + 1)), timeOut);
    }

    /// <summary>
    /// Opens the port's interrupt for the calling thread.
    /// </summary>
    public static IntPtr OpenInterrupt(string portName)
    {
      string file = PortFile(portName);
      _interrupt = new Interrupt { File = file, Written = File.GetLastWriteTimeUtc(file) };
      return new IntPtr(Interlocked.Increment(ref _interruptCount));
    }

    /// <summary>
    /// Returns at once; the event is set once when the port's file is touched or removed.
    /// </summary>
    public static void WaitForInterruptEvent(IntPtr eventHandle)
    {
      Interrupt interrupt = _interrupt;
      Thread watcher = new Thread(() =>
      {
        while (!interrupt.Closed)
        {
          if (!File.Exists(interrupt.File) || File.GetLastWriteTimeUtc(interrupt.File) != interrupt.Written)
          {
            SetEvent(eventHandle);
            return;
          }
          Thread.Sleep(100);
        }
      });
      watcher.IsBackground = true;
      watcher.Start();
    }

    /// <summary>
    /// Stops waiting on the calling thread's interrupt.
    /// </summary>
    public static void CancelInterrupt()
    {
      _interrupt.Closed = true;
    }

    /// <summary>
    /// Closes the calling thread's interrupt.
    /// </summary>
    public static void CloseInterrupt()
    {
      _interrupt.Closed = true;
    }

    private static string PortFile(string portName)
    {
      string bus = Environment.GetEnvironmentVariable("USB_STANDIN_DIR");
      return bus == null ? null : Path.Combine(bus, portName);
    }
  }
}
