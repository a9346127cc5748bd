/*
 * Runs a Windows service that reads the installed printers from the registry, adding what the
 * Standard TCP/IP Port monitor records for each port, and wraps every printer in a device object.
 * Each device is published through Remoting over one IPC channel, under its port name. OnStart
 * returns once the devices are published and leaves discovery to a background thread. That thread,
 * the connection-change handler and OnStop all share the _devices list, which only OnStart fills.
 * Each device's connection events switch its event listener on or off, and OnStop undoes OnStart:
 * it unhooks and stops every device, disconnects it and then unregisters the channel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Com.HP.App.HPDevice;
using Com.HP.App.HPTools.HPDebug;
using HPServiceCommunicator;
using ServiceCommunicationObjects;

namespace CyvoNex
{
  /// <summary>
  /// The service: makes a device for every installed printer, publishes it to the programs on this
  /// machine at ipc://CyvoNex/&lt;PortName&gt; and discovers it.
  /// </summary>
  public class CyvoNex : ServiceBase
  {
    /// <summary>
    /// Key under HKLM in which each subkey is one installed printer.
    /// </summary>
    private const string PrintersKey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
    private const string TcpIpPortsKey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports\\";

    /// <summary>
    /// Set and registered in OnStart and unregistered in OnStop, so OnStop needs OnStart to have
    /// run first.
    /// </summary>
    private IpcChannel _channel;
    /// <summary>
    /// OnStart fills this list. The discovery thread, OnDeviceConnectionChange and OnStop then read
    /// it.
    /// </summary>
    private List<HPLEDMDevice> _devices = new List<HPLEDMDevice>();

    public CyvoNex()
    {
      ServiceName = "CyvoNex";
    }

    /// <summary>
    /// Publishes a device for every printer, then discovers them on a background thread.
    /// </summary>
    protected override void OnStart(string[] args)
    {
      DebugOutput.WriteLine("CyvoNex: OnStart - Entering", DebugOutput.TraceAlways);
      // The channel name is the host part of every published URL. Registering with ensureSecurity
      // false asks for no channel security.
      _channel = new IpcChannel("CyvoNex");
      ChannelServices.RegisterChannel(_channel, false);

      // Takes the first IPv4 address of this host. If the host has none it passes null, and every
      // device gets a null host address.
      IPAddress hostAddress = Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == AddressFamily.InterNetwork);
      foreach (PRINTER_INFO printer in EnumeratePrinters())
      {
        HPLEDMDevice device = new HPLEDMDevice(printer, hostAddress == null ? null : hostAddress.ToString(),
          AppUtilities.GetPersistedValue(printer.szPortName, "EmulationFolder"));
        // Subscribing before the device is published and discovered makes sure that no connection
        // change raised during discovery is missed.
        device.DeviceConnectionChangeEvent += OnDeviceConnectionChange;
        RemotingServices.Marshal(device, device.PortName);
        _devices.Add(device);
      }

      // Discovers the devices one after another on a single thread. Clients can therefore see a
      // device as not yet connected right after start, which is why the tests poll.
      Thread discovery = new Thread(() => _devices.ForEach(d => d.DeviceDiscovery()));
      // As a background thread it does not keep the process alive if the service stops while
      // discovery is still running.
      discovery.IsBackground = true;
      discovery.Start();
      DebugOutput.WriteLine("CyvoNex: OnStart - Exiting", DebugOutput.TraceAlways);
    }

    /// <summary>
    /// Stops the devices' listeners, takes the devices off Remoting and closes the channel.
    /// </summary>
    protected override void OnStop()
    {
      DebugOutput.WriteLine("CyvoNex: OnStop - Entering", DebugOutput.TraceAlways);
      foreach (HPLEDMDevice device in _devices)
      {
        // Unhooked first, so that the handler is not called for this device again while shutdown
        // proceeds.
        device.DeviceConnectionChangeEvent -= OnDeviceConnectionChange;
        device.UnregisterEventListener();
        // After this, calls from clients that still hold a proxy to the device fail.
        RemotingServices.Disconnect(device);
      }
      // Runs only after every device has been disconnected, so that no published object is left on
      // a closed channel.
      ChannelServices.UnregisterChannel(_channel);
      DebugOutput.WriteLine("CyvoNex: OnStop - Exiting", DebugOutput.TraceAlways);
    }

    /// <summary>
    /// Logs the change; a connected device listens for its events, a disconnected one stops.
    /// </summary>
    private void OnDeviceConnectionChange(string guid, ServiceCommunicator.ConnectionState connectionState)
    {
      // Finds the device by DeviceGUID and takes the first match.
      HPLEDMDevice device = _devices.Find(d => d.DeviceGUID == guid);
      DebugOutput.WriteLine("CyvoNex: printer {0} on port {1} is {2}", DebugOutput.TraceAlways, device.PrinterName, device.PortName, connectionState);
      // Every state other than Connected stops the listener.
      if (connectionState == ServiceCommunicator.ConnectionState.Connected)
      {
        device.RegisterEventListener();
      }
      else
      {
        device.UnregisterEventListener();
      }
    }

    /// <summary>
    /// The printers installed on this machine, with what the Standard TCP/IP Port monitor knows of their ports.
    /// </summary>
    private static List<PRINTER_INFO> EnumeratePrinters()
    {
      List<PRINTER_INFO> RV = new List<PRINTER_INFO>();
      using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(PrintersKey))
      {
        // If the Printers key is missing, OpenSubKey returns null and the loop runs over an empty
        // array.
        foreach (string key in printers == null ? new string[0] : printers.GetSubKeyNames())
        {
          using (RegistryKey printer = printers.OpenSubKey(key))
          {
            PRINTER_INFO info = new PRINTER_INFO();
            // A value that is not there reads as null.
            info.szPrinterName = (string)printer.GetValue("Name");
            info.szPortName = (string)printer.GetValue("Port");
            info.szDriverName = (string)printer.GetValue("Printer Driver");
            // A missing Attributes value defaults to 0. Convert.ToUInt32 accepts the Int32 in
            // which a DWORD is returned.
            info.Attributes = Convert.ToUInt32(printer.GetValue("Attributes", 0));
            // Only Standard TCP/IP ports have a key here. For ports such as USB or FILE: it is
            // null, and the address fields keep their defaults.
            using (RegistryKey port = Registry.LocalMachine.OpenSubKey(TcpIpPortsKey + info.szPortName))
            {
              if (port != null)
              {
                info.szHostName = (string)port.GetValue("HostName");
                info.dwPortNum = Convert.ToUInt32(port.GetValue("PortNumber", 0));
                info.MacAddress = (string)port.GetValue("HWAddress");
                info.IPv6Addresses = (string[])port.GetValue("IPv6Addresses");
                info.AddressList = Array.FindAll(new string[] { (string)port.GetValue("IPAddress"), info.szHostName }, a => !string.IsNullOrEmpty(a));
              }
            }
            RV.Add(info);
          }
        }
      }
      return RV;
    }
  }
}
