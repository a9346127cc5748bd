using System;
using System.Text;
using System.Runtime.InteropServices;
using Com.HP.App.HPTools.HPDebug;
using Microsoft.Win32;
using System.Net;

namespace CyvoNex
{
  /// <summary>
  /// This class is primarily used to discover a device by MAC address
  /// and set the IPAddress of the corresponding HPCoreDevice object
  /// </summary>
  public class DiscoverDevice
  {
    #region Private Class Member Variables
    /// <summary>
    /// Set to the working address before returning true; on a failed network search it is restored
    /// to the address the device had on entry.
    /// </summary>
    private IHPDevice _theDevice;
    private ConnectionType _connectionType;
    private string _portName;
    private string[] _addressList;
    private string _macAddress;
    private bool _ipv4AddressDiscovered;
    private bool _ipv6AddressDiscovered;
    private string _ipv4DiscoveredAddress;
    /// <summary>
    /// Filled only by Discover(string), split on spaces from the list the discovery library
    /// returns.
    /// </summary>
    private string[] _ipv6DiscoveredAddressList;
    private bool _isDeviceDiscovered;
    #endregion

    #region HP Discover SDK Api
    // DLL imports for the discover SDK APIs - hpzjcd01.dll
    [DllImport("hpzjcd01.dll", EntryPoint = "SDI_discoverMAC")]
    static extern SDIERR SDI_discoverMAC(string addr, string modelFilter, IntPtr pDiscoveryCallback, IntPtr pPrivateData);
    [DllImport("hpzjcd01.dll", EntryPoint = "SDI_getNumDiscoveredDevices")]
    static extern SDIERR SDI_getNumDiscoveredDevices(out int numDevices);
    [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
    static extern SDIERR SDI_getIPAddress(int iDeviceIndex, [MarshalAs(UnmanagedType.LPStr)]StringBuilder addr, uint bufSize, out uint sizeCopied);
    [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
    static extern SDIERR SDI_getIPv6Addresses(int iDeviceIndex, [MarshalAs(UnmanagedType.LPStr)]StringBuilder addrList, uint bufSize, out uint numAddresses, out uint numCopied);
    
    /// <summary>
    /// SDI error codes
    /// </summary>
    protected enum SDIERR
    {
      /// <summary>
      /// Values follow declaration order from zero, so the order of these members must match the
      /// native codes exactly.
      /// </summary>
      SDI_SUCCESS = 0,
      SDI_FALSE,
      SDI_SYNTAX_ERROR,
      SDI_GENERAL_ERROR,
      SDI_NETWORK_ERROR,
      SDI_INVALID_INDEX,
      SDI_INVALID_FILE_PATH,
      SDI_INVALID_LANGUAGE,
      SDI_INVALID_FILTER,
      SDI_INVALID_PRINT_PATH,
      SDI_INVALID_JETDIRECT_COMMUNITY_NAME,
      SDI_INVALID_JETDIRECT_PASSWORD,
      SDI_NOT_CONFIGURED_IP,
      SDI_NOT_CONFIGURED_IPX,
      SDI_NOT_CONFIGURED_BINDERY,
      SDI_NOT_CONFIGURED_NDS,
      SDI_NOT_LOGGED_IN,
      SDI_NOT_ENOUGH_CHAR_SPACE,
      SDI_DISCOVERY_IN_PROGRESS,
      SDI_NO_DISCOVERY_IN_PROGRESS,
      SDI_NO_PRINT_PATH_FOUND,
      SDI_BINDERY_NOT_SUPPORTED,
      SDI_NDS_NOT_SUPPORTED,
      SDI_IPX_NOT_SUPPORTED,
      SDI_IP_NOT_SUPPORTED,
      SDI_NDS_ILLEGAL_CONTEXT,
      SDI_NDS_DUPLICATE_OBJECT,
      SDI_NDS_INSUFFICIENT_RIGHTS,
      SDI_PORT_MONITOR_ERROR,
      SDI_DUPLICATE_PORT_NAME,
      SDI_FUNCTION_NOT_SUPPORTED,
      SDI_INVALID_IP,
      SDI_INVALID_TICKET,
      SDI_NO_V6_ADDRESSES
    };

    #endregion

    #region Class Constructor
    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="device">device to be discovered</param>
    /// <param name="connectionType">connection type of the device</param>
    /// <param name="portName">port name for this discover</param>
    /// <param name="addressList">list of ip addresses that we know of</param>
    /// <param name="macAddress">mac address to be discovered</param>
    public DiscoverDevice(IHPDevice device, ConnectionType connectionType, string portName, string[] addressList, string macAddress)
    {
      // Discovery state starts cleared; nothing is searched until Discover is called.
      InitializeVars(device, connectionType, portName, addressList, macAddress);
    }
    #endregion

    #region Initialize
    /// <summary>
    /// Initialize class member variables
    /// </summary>
    /// <param name="device">device to be discovered</param>
    /// <param name="connectionType">connection type of the device</param>
    /// <param name="portName">port name for this discover</param>
    /// <param name="addressList">list of ip addresses that we know of</param>
    /// <param name="macAddress">mac address to be discovered</param>
    private void InitializeVars(IHPDevice device, ConnectionType connectionType, string portName, string[] addressList, string macAddress)
    {
      _theDevice = device;
      _connectionType = connectionType;
      _portName = portName;
      _addressList = addressList;
      _macAddress = macAddress;

      _ipv4AddressDiscovered = false;
      _ipv6AddressDiscovered = false;
      _isDeviceDiscovered = false;
    }
    #endregion

    #region Discover
    /// <summary>
    /// Search for an HP MFP/SFP, which has the specified MAC address
    /// </summary>
    /// <returns>True if a device is found with the specified MAC address, false otherwise</returns>
    public bool Discover()
    {
      DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Entering", 1, _portName);
      DebugOutput.WriteLine("   connection type for {0} is: {1}", 3, _portName, _connectionType.ToString());

      // Network and WSD devices share the final step that restores the original address when
      // nothing connected.
      if (_connectionType == ConnectionType.NETWORK || _connectionType == ConnectionType.WSD)
      {
        // Kept so the device address can be put back if every candidate fails.
        string addr = _theDevice.Address;

        // wsdapi device
        if (_connectionType == ConnectionType.WSD)
        {
          string ipAddr = string.Empty;

          // get ip addr from the registry
          ipAddr = GetWsdIpAddr(_theDevice.PrinterName);

          // GetWsdIpAddr returns null when no matching device entry or no parsable location is
          // found.
          if (ipAddr != null && !ipAddr.Equals(string.Empty))
          {
            DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}, trying to connect", 1, _portName, ipAddr);

            // DidDeviceConnect checks the device at its current address, so the address is set
            // before the check.
            _theDevice.SetAddress = ipAddr;
            if (DidDeviceConnect())
            {
              DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}", 1, _portName, ipAddr);
              DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
              return true;
            }
          }

          DebugOutput.WriteLine("   failed to discover IP address via WSD for port {0}", 1, _portName);
          DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);

        }
        else
        {

          DebugOutput.WriteLine("   trying IP addr: {0}, for port {1}", 1, addr, _portName);
          // The current address is tried first; the known lists and the hardware-address search
          // run only when it fails.
          if (CanDeviceConnect() == false)
          {
            // loop through array for getting ip addresses from previous device info
            if (_addressList != null)
            {
              foreach (string netAddr in _addressList)
              {
                // Blank entries are skipped, as is the address already tried above.
                if (!netAddr.Equals(string.Empty))
                {
                  if (!netAddr.Equals(_theDevice.Address))
                  {
                    DebugOutput.WriteLine("      trying IP addr: {0}, for port {1}", 1, netAddr, _portName);
                    _theDevice.SetAddress = netAddr;
                    if (DidDeviceConnect())
                    {
                      DebugOutput.WriteLine("      using IP addr: {0}, for port {1}", 1, netAddr, _portName);
                      DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, netAddr, _portName);

                      // The working address is stored under the port name so it is tried first
                      // next time.
                      AppUtilities.SetPersistedValue(_portName, "IPAddress", netAddr);
                      DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                      return true;
                    }
                  }
                }
              }
            }
            else
            {
              DebugOutput.WriteLine("      _addressList is null for port {0}", 1, _portName);
            }

            if (_theDevice.IPv6Addresses != null)
            {
              foreach (string v6addr in _theDevice.IPv6Addresses)
              {
                DebugOutput.WriteLine("      trying persisted IP addr: {0}, for port {1}", 1, v6addr, _portName);
                if (!v6addr.Equals(string.Empty))
                {
                  _theDevice.SetAddress = v6addr;
                  if (DidDeviceConnect())
                  {
                    DebugOutput.WriteLine("      using persisted IP addr: {0}, for port {1}", 1, v6addr, _portName);
                    DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, v6addr, _portName);
                    AppUtilities.SetPersistedValue(_portName, "IPAddress", v6addr);
                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                    return true;
                  }
                }
              }
            }

            // The hardware-address search runs only after every known IPv4 and IPv6 address has
            // failed.
            if (Discover(_macAddress))
            {
              // try the IPv4 address first
              if (_ipv4AddressDiscovered)
              {
                _theDevice.SetAddress = _ipv4DiscoveredAddress;
                DebugOutput.WriteLine("      trying IPv4 addr discovered from MAC address: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                if (DidDeviceConnect())
                {
                  DebugOutput.WriteLine("      using IPv4 addr discovered from MAC address: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                  DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                  AppUtilities.SetPersistedValue(_portName, "IPAddress", _ipv4DiscoveredAddress);
                  DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                  return true;
                }
              }
              // otherwise, try the IPv6 addresses
              else if (_ipv6AddressDiscovered)
              {
                // Addresses are tried in the order the library listed them; the first one that
                // connects wins and the whole list is stored on the device.
                foreach (string address in _ipv6DiscoveredAddressList)
                {
                  if (!address.Equals(string.Empty))
                  {
                    _theDevice.SetAddress = address;
                    DebugOutput.WriteLine("      trying IPv6 addr discovered from MAC address: {0}, for port {1}", 1, address, _portName);
                    if (DidDeviceConnect())
                    {
                      DebugOutput.WriteLine("      using IPv6 addr discovered from MAC address: {0}, for port {1}", 1, address, _portName);
                      DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, address, _portName);
                      _theDevice.IPv6Addresses = _ipv6DiscoveredAddressList;
                      AppUtilities.SetPersistedValue(_portName, "IPAddress", address);
                      DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                      return true;
                    }
                  }
                }
              }
            }
            else
            {
              DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Discover FAILED: {1}", 1, _portName, _macAddress);
            }
          }
          else
          {
            DebugOutput.WriteLine("   using IP addr: {0}, for port {1}", 1, addr, _portName);
            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);

            // spooler will use port name as key when discovering device
            AppUtilities.SetPersistedValue(_portName, "IPAddress", addr);

            return true;
          }
        }
        // Reached only when nothing connected, so the device goes back to its starting address.
        _theDevice.SetAddress = addr;
      }
      else if (_connectionType == ConnectionType.FILE)
      {
        DebugOutput.WriteLine("   using FILE, returing true for port {0}", 1, _portName);
        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
        return true;
      }
      else if (_connectionType == ConnectionType.USB)
      {

        bool connectionSuccessful = _theDevice.USBPing();
        DebugOutput.WriteLine("   USB device, ping returned {0} for port {1}", 1, connectionSuccessful.ToString(), _portName);
        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
        return connectionSuccessful;
      }
      else
      {
        DebugOutput.WriteLine("   connection type not supported, returing false for port {0}", 1, _portName);
        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
        return false;
      }
      DebugOutput.WriteLine("   device discovery failed, returing false for port {0}", 1, _portName);
      DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
      return false;
    }
    #endregion

    /// <summary>
    /// Get the ip address for the wsd device
    /// </summary>
    /// <param name="printerName">printer name</param>
    /// <returns>wsd ip address</returns>
    protected string GetWsdIpAddr(string printerName)
    {
      // WSD device entries live under this key; each subkey's FriendlyName is matched against the
      // printer name.
      using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot\\UMB"))
      {
        if (regkey != null)
        {
          string[] keys = regkey.GetSubKeyNames();
          foreach (string key in keys)
          {
            RegistryKey subKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot\\UMB" + "\\" + key);
            try
            {
              if (subKey != null)
              {
                string name = (string)subKey.GetValue("FriendlyName");
                if ((name != null) && (name.Equals(printerName)))
                {
                  string addr = (string)subKey.GetValue("LocationInformation");
                  if (addr != null)
                  {
                    try
                    {
                      Uri uri = new Uri(addr);
                      return uri.DnsSafeHost;
                    }
                    catch (Exception e)
                    {
                      DebugOutput.WriteLine("DiscoverDevice.GetWsdIpAddr(): exception parsing Uri ({0}), {1}", 1, addr, e.Message);
                    }
                  }
                }
              }
            }
            finally
            {
              if (subKey != null)
              {
                subKey.Dispose();
              }
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Determine if we can connect to the device via the device ip address without doing a discover
    /// </summary>
    /// <returns>true, if we can connect to the device via the attached device ip address, false otherwise</returns>
    protected bool CanDeviceConnect()
    {   
      // wsd devices will not have a MAC address
      if ((_macAddress == null) || (_macAddress.Equals(string.Empty)))
      {
        DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC address is null, exiting method", 3, _portName);
        string mac = AppUtilities.GetPersistedValue(_portName, "MacAddress");
        if (mac == null)
        {
          return false;
        }
        else
        {
          _macAddress = mac;
        }
      }

      // The device must report its own MAC; with none reported, the address is never accepted.
      if (_theDevice.MACSet())
      {
        // MACs are compared case-insensitively with colons removed, so "00:1A:4B:E7:0E:AB" equals
        // "001a4be70eab".
        if ((String.Compare(ConvertMacAddress(_macAddress), ConvertMacAddress(_theDevice.MAC), true) == 0) ||
          ((_macAddress == null) || (_macAddress.Equals(string.Empty))))
        {
          DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);
          // Stores the MAC the device reported, so later runs with an empty MAC have one to
          // compare against.
          AppUtilities.SetPersistedValue(_portName, "MacAddress", _theDevice.MAC);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Determine if we connected to the device based on the device ip address
    /// </summary>
    /// <returns>true, if we connected to the device via the attached device ip address, false otherwise</returns>
    protected bool DidDeviceConnect()
    {   
      DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): Entering Method", 3, _portName);

      // wsd devices will not have a MAC address
      if (_theDevice.MACSet())
      {
        // A null or empty expected MAC accepts any device that reports a MAC.
        if ((String.Compare(ConvertMacAddress(_macAddress), ConvertMacAddress(_theDevice.MAC), true) == 0) ||
          ((_macAddress == null) || (_macAddress.Equals(string.Empty))))
        {
          DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);
          AppUtilities.SetPersistedValue(_portName, "MacAddress", _theDevice.MAC);
          return true;
        }
      }
      DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses don't match, exiting method", 3, _portName);
      return false;
    }

    /// <summary>
    /// Convert the mac address to a mac address without colons
    /// e.g. 00:1a:4b:e7:0e:ab -> 001a4be70eab
    /// </summary>
    /// <param name="macAddress">mac address</param>
    /// <returns>converted string</returns>
    protected string ConvertMacAddress(string macAddress)
    {
      StringBuilder builder = new StringBuilder();

      // Strings without colons, including null, are returned unchanged.
      if ((macAddress != null) && (macAddress.Contains(":")))
      {
        string[] subMac = macAddress.Split(':');
        foreach (string s in subMac)
        {
          builder.Append(s);
        }
      }
      else
      {
        return macAddress;
      }
      return builder.ToString();
    }

    /// <summary>
    /// Search for an HP MFP/SFP that responds to the specified MAC address
    /// </summary>
    /// <param name="macAddress">The MAC address of the device to discover</param>
    /// <returns>True if the device is found with the specified MAC address, false otherwise</returns>
    public bool Discover(string macAddress)
    {
      // All flags are reset first so a failed search never leaves results from an earlier run.
      bool isDeviceFound = false;
      _ipv4AddressDiscovered = false;
      _ipv6AddressDiscovered = false;
      _isDeviceDiscovered = false;

      // Lets pass the discover device call to the SDI C-Dll.
      // The MAC address must not be null or empty in order to discover a device.
      try
      {
        if (macAddress != null && !macAddress.Equals(string.Empty))
        {
          // Runs with no model filter and no callback, so the search is synchronous and results
          // are read back by index.
          SDIERR err = SDI_discoverMAC(macAddress, null, IntPtr.Zero, IntPtr.Zero);

          // Lets check for errors returned by the SDI C-Dll. If no errors reported, then check if a single device
          // has been discovered (we are guarenteed to only have 1 discovered device per MAC address).
          if (err == SDIERR.SDI_SUCCESS)
          {
            // get the number of discovered devices
            int numDiscoveredDevices;
            // The return code is ignored; only a count of exactly one is treated as a match.
            SDI_getNumDiscoveredDevices(out numDiscoveredDevices);

            // Lets check that we found one single device that conforms to the MAC address and filters. We know that the
            // MAC address is forced to be unique per device, and the fact that we apply filters should have us end up
            // with zero or one device. The case where we could find more that one device will never happen for these reasons.
            if (numDiscoveredDevices == 1)
            {
              // First, lets see if we have any IPv6 discovered addresses
              uint bufSize, numAddr;
              // Called with no buffer, this only asks for the size needed; bufSize receives the
              // character count.
              err = SDI_getIPv6Addresses(0, null, 0, out numAddr, out bufSize);


              // Also make sure that if the SDI layer reports that we only have a IPv4 we don't make a mistake here
              if (err == SDIERR.SDI_NO_V6_ADDRESSES)
              {
                // If no IPv6 addresses have been discovered, then try getting the IPv4 address
                err = SDI_getIPAddress(0, null, 0, out bufSize);

                // Assuming we have 1 or more IPv4 address, lets establish a buffer long enough to store the IPv4 address.
                // Since an IPv4 address can be obtained via SDI_getIPAddress(..., NULL, 0, ...) with err set to SDI_SUCCESS
                // we need to check the bufSize and do not depend on err alone.
                if (bufSize > 0)
                {
                  uint size = bufSize;
                  StringBuilder ipv4Addr = new StringBuilder((int)bufSize);

                  // Now that we have a buffer long enough to contain the IPv4 address, lets retrieve it and make
                  // sure that no errors occured.
                  err = SDI_getIPAddress(0, ipv4Addr, size, out bufSize);
                  if (err == SDIERR.SDI_SUCCESS)
                  {
                    // update class member variables to signify that an IPv4 address has been discovered and update 
                    // the IPv4 address buffer
                    _ipv4DiscoveredAddress = ipv4Addr.ToString();
                    _ipv4AddressDiscovered = true;
                    _ipv6AddressDiscovered = false;
                    _isDeviceDiscovered = true;

                    isDeviceFound = true;
                  }
                }
              }
              // Also make sure that if the SDI layer reports that we only have a IPv6 we don't make a mistake here
              else
              {
                // bufSize here comes from the size query above, so the buffer is exactly as large
                // as the library asked for.
                uint size = bufSize;
                StringBuilder ipv6AddrList = new StringBuilder((int)bufSize);

                // Now that we have a buffer long enough to contain the IPv6 address, lets retrieve it and make
                // sure that no errors occured.
                err = SDI_getIPv6Addresses(0, ipv6AddrList, size, out numAddr, out bufSize);
                // A success with zero characters copied is treated as not found.
                if (err == SDIERR.SDI_SUCCESS && bufSize > 0)
                {
                  // Here we need to split the long string containing all the IPv6 addresses (space delimited amongst each other)
                  // and store it in an array
                  _ipv6DiscoveredAddressList = ipv6AddrList.ToString().Split(' ');

                  // update class member variables to signify that an IPv6 address has been discovered and update 
                  // the IPv6 address array
                  _ipv4AddressDiscovered = false;
                  _ipv6AddressDiscovered = true;
                  _isDeviceDiscovered = true;

                  isDeviceFound = true;
                }
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any native failure, including a missing library, is logged and reported as not found.
        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) exception: {1}", 1, _portName, e.Message);
      }

      return isDeviceFound;
    }

    #region class properties

    /// <summary>
    /// Get the status of the discovery - found or not
    /// </summary>
    public bool IsDeviceDiscovered
    {
      get { return _isDeviceDiscovered; }
    }

    /// <summary>
    /// Get the port name
    /// </summary>
    public string PortName
    {
      get { return _portName; }
    }

    #endregion
  }
}
