using System;
using System.Net;

namespace ServiceCommunicationObjects
{
  /// <summary>
  /// A printer as the enumeration finds it: its names, its port and the addresses known for it.
  /// </summary>
  [Serializable]
  public class PRINTER_INFO
  {
    public string szPrinterName;
    public string szDriverName;
    public string szPortName;
    public string szHostName;
    public uint dwPortNum;
    public uint Attributes;
    public string MacAddress;
    public string[] IPv6Addresses;
    public string[] AddressList;
  }

  /// <summary>
  /// The state of a device as the service keeps it and hands it to clients.
  /// </summary>
  [Serializable]
  public class PRINTER_INFORMATION_TRANSPORT_STRUCT
  {
    public string GUID;
    public string szPrinterName;
    public string szDriverName;
    public string szPortName;
    public string szHostName;
    public string MacAddress;
    public string Address;
    public uint Attributes;
    public uint dwPortNum;
    public string[] FriendlyNames;
    public string[] IPv6Addresses;
    public string[] AddressListFromEnumeration;
    public bool IsNetworked;
    public bool Connected;
  }

  /// <summary>
  /// An LEDM request a client sends to a device.
  /// </summary>
  [Serializable]
  public class DeviceRequest
  {
    public string RequestUri;
    public string Password;
    public string Body;
    /// <summary>
    /// Milliseconds to wait for the device; -1 waits without limit.
    /// </summary>
    public int TimeOut;
  }

  /// <summary>
  /// A device's answer to a request: status, body and, for a POST, the Location of what it made.
  /// </summary>
  [Serializable]
  public class DeviceResponse
  {
    public byte[] ResponseData;
    public HttpStatusCode ResponseCode;
    public string Location;

    public DeviceResponse(byte[] data, string code) : this(data, code, null)
    {
    }

    public DeviceResponse(byte[] data, string code, string location)
    {
      ResponseData = data;
      ResponseCode = (HttpStatusCode)int.Parse(code);
      Location = location;
    }
  }
}
