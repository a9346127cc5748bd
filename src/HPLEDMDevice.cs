using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using CyvoNex;
using Com.HP.App.HPUtility;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPTools.HPDebug;
using ServiceCommunicationObjects;

namespace Com.HP.App.HPDevice
{
  /// <summary>
  /// A device that speaks LEDM: model info and MAC address come from its LEDM tree, a USB device
  /// is reached over its USB stream and watched for interrupts.
  /// </summary>
  public class HPLEDMDevice : CyvoNex.HPDevice
  {
    /// <summary>
    /// Milliseconds the device's own requests wait for it.
    /// </summary>
    private const int RequestTimeOut = 5000;
    private InterruptEventPoller _poller;

    public HPLEDMDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate)
      : base(EnumData, IPAddressOfHost, emulate)
    {
      // An empty port makes network requests go to HTTP's port 80.
      _port = string.Empty;
      _canReceiveKickEvents = _connection == ConnectionType.USB;
    }

    /// <summary>
    /// Asks the device for its product configuration; a 200 means its model info is gathered.
    /// </summary>
    protected override bool DoModelInfoGathering()
    {
      DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - Entering", DebugOutput.TraceAlways, PortName);
      bool RV = false;
      DeviceResponse response = GetRequest(new DeviceRequest { RequestUri = "/DevMgmt/ProductConfigDyn.xml", TimeOut = RequestTimeOut });
      if (response != null && response.ResponseCode == HttpStatusCode.OK)
      {
        _modelInfoGathered = true;
        RV = true;
      }
      DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - Exiting: {1}", DebugOutput.TraceAlways, PortName, RV);
      return RV;
    }

    /// <summary>
    /// The MAC address the device reports in its adapter list, or null when it reports none.
    /// </summary>
    protected override string MACPing()
    {
      DebugOutput.WriteLine("HPLEDMDevice: MACPing({0}) - Entering", DebugOutput.TraceAlways, PortName);
      string RV = null;
      DeviceResponse response = GetRequest(new DeviceRequest { RequestUri = "/IoMgmt/Adapters", TimeOut = RequestTimeOut });
      if (response != null && response.ResponseCode == HttpStatusCode.OK)
      {
        try
        {
          XmlDocument adapters = new XmlDocument();
          adapters.LoadXml(Encoding.UTF8.GetString(response.ResponseData));
          XmlNode mac = adapters.SelectSingleNode("//*[local-name()='MACAddress']");
          RV = mac == null ? null : mac.InnerText;
        }
        catch (XmlException e)
        {
          DebugOutput.WriteLine("HPLEDMDevice: MACPing({0}) - adapter list unreadable: {1}", DebugOutput.TraceAlways, PortName, e.Message);
        }
      }
      DebugOutput.WriteLine("HPLEDMDevice: MACPing({0}) - Exiting: {1}", DebugOutput.TraceAlways, PortName, RV);
      return RV;
    }

    public override bool USBPing()
    {
      return USBCompStreamsInterface.IsConnected(PortName);
    }

    protected override HPStream OpenUsbConnection(string portName, int timeOut)
    {
      return USBCompStreamsInterface.OpenStream(portName, timeOut);
    }

    /// <summary>
    /// Starts polling for the device's interrupts on a background thread; false when the device
    /// cannot receive them or is registered already.
    /// </summary>
    public override bool RegisterEventListener()
    {
      DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener({0}) - Entering", DebugOutput.TraceAlways, PortName);
      bool RV = false;
      if (_canReceiveKickEvents && !_isRegisteredForEvents)
      {
        InterruptEventPoller poller = new InterruptEventPoller(PortName, this);
        poller.LEDMUSBEventDelEvent += ProbeChange;
        Thread polling = new Thread(() =>
        {
          using (poller)
          {
            poller.PollForInterruptEvent();
          }
        });
        polling.IsBackground = true;
        polling.Start();
        _poller = poller;
        _isRegisteredForEvents = true;
        RV = true;
      }
      DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener({0}) - Exiting: {1}", DebugOutput.TraceAlways, PortName, RV);
      return RV;
    }

    /// <summary>
    /// Asks the poller to stop; false when the device is not registered.
    /// </summary>
    public override bool UnregisterEventListener()
    {
      DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener({0}) - Entering", DebugOutput.TraceAlways, PortName);
      bool RV = false;
      if (_isRegisteredForEvents)
      {
        _poller.RequestStop();
        _isRegisteredForEvents = false;
        RV = true;
      }
      DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener({0}) - Exiting: {1}", DebugOutput.TraceAlways, PortName, RV);
      return RV;
    }

    /// <summary>
    /// Handles a kick: the model info is gathered again and discovery reports any change of state.
    /// </summary>
    public override bool ProcessEvents()
    {
      DebugOutput.WriteLine("HPLEDMDevice: ProcessEvents({0}) - Entering", DebugOutput.TraceAlways, PortName);
      _modelInfoGathered = false;
      bool RV = DeviceDiscovery();
      DebugOutput.WriteLine("HPLEDMDevice: ProcessEvents({0}) - Exiting: {1}", DebugOutput.TraceAlways, PortName, RV);
      return RV;
    }

    private void ProbeChange()
    {
      ProcessEvents();
    }
  }
}
