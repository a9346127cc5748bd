using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using ServiceCommunicationObjects;
using Xunit;

namespace CyvoNexTests
{
  /// <summary>
  /// This machine as a test lays it out: a registry, a USB bus and a neighbour table of its own, and
  /// printer stand-ins on port 80 of loopback addresses. Each test starts from an empty registry.
  /// </summary>
  public class Machine : IDisposable
  {
    public const string Printers = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
    public const string TcpIpPorts = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports\\";
    public const string WsdDevices = "SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot\\UMB";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cyvonex-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string Bus = Path.Combine(Root, "usb");
    public static readonly string NeighbourTable = Path.Combine(Root, "arp");
    /// <summary>
    /// What the program logged.
    /// </summary>
    public static readonly StringWriter Log = new StringWriter();
    private List<Printer> _printers = new List<Printer>();

    static Machine()
    {
      Directory.CreateDirectory(Bus);
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
      Environment.SetEnvironmentVariable("USB_STANDIN_DIR", Bus);
      Environment.SetEnvironmentVariable("SDI_NEIGHBOR_TABLE", NeighbourTable);
      Console.SetOut(TextWriter.Synchronized(Log));
    }

    public Machine()
    {
      foreach (string key in new string[] { Printers, TcpIpPorts, WsdDevices, "SOFTWARE\\CyvoNex" })
      {
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
      }
    }

    /// <summary>
    /// Starts a printer stand-in at the address whose adapter reports the MAC address.
    /// </summary>
    public Printer StartPrinter(string address, string mac)
    {
      Printer RV = new Printer(address, mac);
      _printers.Add(RV);
      return RV;
    }

    /// <summary>
    /// Installs a printer as Windows records it, with its Standard TCP/IP port when it has an address.
    /// </summary>
    public static void InstallPrinter(string name, string port, string ipAddress = null, string mac = null)
    {
      using (RegistryKey printer = Registry.LocalMachine.CreateSubKey(Printers + "\\" + name))
      {
        printer.SetValue("Name", name);
        printer.SetValue("Port", port);
        printer.SetValue("Printer Driver", "LEDM driver");
        printer.SetValue("Attributes", 0);
      }
      if (ipAddress != null)
      {
        using (RegistryKey tcpIpPort = Registry.LocalMachine.CreateSubKey(TcpIpPorts + port))
        {
          tcpIpPort.SetValue("IPAddress", ipAddress);
          tcpIpPort.SetValue("HostName", "");
          tcpIpPort.SetValue("HWAddress", mac);
          tcpIpPort.SetValue("PortNumber", 9100);
        }
      }
    }

    /// <summary>
    /// A printer as the enumeration hands it to a device.
    /// </summary>
    public static PRINTER_INFO Enumerated(string port, string mac = null, params string[] addresses)
    {
      return new PRINTER_INFO { szPrinterName = "Printer on " + port, szPortName = port, szDriverName = "LEDM driver", MacAddress = mac, AddressList = addresses };
    }

    /// <summary>
    /// Plugs a printer, that the stand-in at the address answers for, into the USB port.
    /// </summary>
    public static void PlugIn(string port, string address)
    {
      File.WriteAllText(Path.Combine(Bus, port), address + ":80");
    }

    public static string Persisted(string port, string valueName)
    {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyvoNex\\Ports\\" + port))
      {
        return key == null ? null : (string)key.GetValue(valueName);
      }
    }

    /// <summary>
    /// A request as a client sends it, with a finite time-out.
    /// </summary>
    public static DeviceRequest Request(string uri, string body = null)
    {
      return new DeviceRequest { RequestUri = uri, Body = body, TimeOut = 5000 };
    }

    /// <summary>
    /// The body of a device's answer as text.
    /// </summary>
    public static string Text(DeviceResponse response)
    {
      return Encoding.ASCII.GetString(response.ResponseData);
    }

    /// <summary>
    /// True once the condition holds, false when it does not within 15 seconds.
    /// </summary>
    public static bool Until(Func<bool> condition)
    {
      Stopwatch waited = Stopwatch.StartNew();
      while (!condition())
      {
        if (waited.Elapsed.TotalSeconds > 15)
        {
          return false;
        }
        Thread.Sleep(50);
      }
      return true;
    }

    /// <summary>
    /// How many logged lines hold the text.
    /// </summary>
    public static int Logged(string text)
    {
      return Log.ToString().Split('\n').Count(line => line.Contains(text));
    }

    /// <summary>
    /// Calls the service's OnStart or OnStop, as the service control manager does.
    /// </summary>
    public static void Control(global::CyvoNex.CyvoNex service, string handler)
    {
      MethodInfo method = typeof(global::CyvoNex.CyvoNex).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
      method.Invoke(service, method.GetParameters().Length == 0 ? null : new object[] { new string[0] });
    }

    /// <summary>
    /// The device the service publishes for the port, as a client on this machine reaches it.
    /// </summary>
    public static global::CyvoNex.HPDevice Remote(string port)
    {
      return (global::CyvoNex.HPDevice)Activator.GetObject(typeof(global::CyvoNex.HPDevice), "ipc://CyvoNex/" + port);
    }

    public void Dispose()
    {
      _printers.ForEach(p => p.Dispose());
      foreach (string plugged in Directory.GetFiles(Bus))
      {
        File.Delete(plugged);
      }
      File.Delete(NeighbourTable);
    }

    /// <summary>
    /// A printer stand-in (stubs/Printer/printer.py) on port 80 of an address, over a folder of its own.
    /// </summary>
    public class Printer : IDisposable
    {
      public readonly string Folder;
      private Process _process;
      private List<string> _requests = new List<string>();

      public Printer(string address, string mac)
      {
        Folder = Path.Combine(Root, "printer-" + address.Replace(':', '_'));
        Directory.CreateDirectory(Path.Combine(Folder, "DevMgmt"));
        Directory.CreateDirectory(Path.Combine(Folder, "IoMgmt"));
        File.WriteAllText(Path.Combine(Folder, "DevMgmt/ProductConfigDyn.xml"), "<ProductConfigDyn>" + address + "</ProductConfigDyn>");
        File.WriteAllText(Path.Combine(Folder, "IoMgmt/Adapters"), "<io:Adapters xmlns:io=\"http://www.hp.com/schemas/imaging/con/ledm/iomgmt/2008/11/30\" xmlns:dd=\"http://www.hp.com/schemas/imaging/con/dictionaries/1.0/\"><io:Adapter><dd:MACAddress>"
          + mac + "</dd:MACAddress></io:Adapter></io:Adapters>");
        string script = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(script, "stubs/Printer/printer.py")))
        {
          script = Path.GetDirectoryName(script.TrimEnd('/'));
        }
        ProcessStartInfo start = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} 80 \"{2}\"", Path.Combine(script, "stubs/Printer/printer.py"), address, Folder));
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        _process = Process.Start(start);
        _process.ErrorDataReceived += (sender, line) =>
        {
          lock (_requests)
          {
            _requests.Add(line.Data);
          }
        };
        _process.BeginErrorReadLine();
        Assert.True(Until(() => Answers(address)), "no printer stand-in answers at " + address);
      }

      /// <summary>
      /// How many requests for the path the printer has answered.
      /// </summary>
      public int Requests(string path)
      {
        lock (_requests)
        {
          return _requests.Count(r => r != null && r.Contains(path));
        }
      }

      public void Dispose()
      {
        if (!_process.HasExited)
        {
          _process.Kill();
          _process.WaitForExit();
        }
      }

      private static bool Answers(string address)
      {
        try
        {
          using (new TcpClient(address, 80))
          {
            return true;
          }
        }
        catch (SocketException)
        {
          return false;
        }
      }
    }
  }
}
