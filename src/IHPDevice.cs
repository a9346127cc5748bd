using HPServiceCommunicator;

namespace CyvoNex
{
  /// <summary>
  /// What discovery needs of a device: its addresses, its name and a way to ask for its MAC address.
  /// </summary>
  public interface IHPDevice
  {
    string Address { get; }
    string SetAddress { set; }
    string PrinterName { get; }
    string[] IPv6Addresses { get; set; }
    string MAC { get; }
    bool MACSet();
    bool USBPing();
  }

  /// <summary>
  /// How a device is attached, as its port name tells.
  /// </summary>
  public enum ConnectionType
  {
    Unknown,
    USB,
    NETWORK,
    WSD,
    FILE
  }

  /// <summary>
  /// Called when the device with this GUID becomes connected or disconnected.
  /// </summary>
  public delegate void DeviceConnectionChange(string guid, ServiceCommunicator.ConnectionState connectionState);
}
