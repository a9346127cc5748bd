/*
 * Tests DeviceDiscovery on one device, each test built from an enumerated printer entry and
 * usually with a printer answering at a loopback address under a given MAC. The tests check the
 * success result, the Address the device settles on and the values persisted for the port. They
 * cover trying the enumerated addresses in turn, an IPv6 address, a search of the neighbour table
 * by MAC, a printer whose MAC differs, WSD registry entries, a USB bus file, and the FILE: port.
 */
using System.IO;
using Com.HP.App.HPDevice;
using CyvoNex;
using Microsoft.Win32;
using ServiceCommunicationObjects;
using Xunit;

namespace CyvoNexTests
{
  /// <summary>
  /// Discovery of a device on its port, as the service runs it.
  /// </summary>
  public class DiscoveryTests : Machine
  {
    [Fact]
    public void NetworkDeviceIsFoundAtTheNextEnumeratedAddressAndThatIsPersisted()
    {
      StartPrinter("127.0.0.21", "001A4B000021");
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("IP_A21", "00:1A:4B:00:00:21", "127.0.0.91", "127.0.0.21"), null, null);

      Assert.True(device.DeviceDiscovery());
      Assert.Equal("127.0.0.21", device.Address);
      Assert.Equal("127.0.0.21", Persisted("IP_A21", "IPAddress"));
      // The MAC is persisted without colons, in the form the printer reports, not in the
      // enumerated 00:1A:4B:00:00:21 form.
      Assert.Equal("001A4B000021", Persisted("IP_A21", "MacAddress"));
    }

    [Fact]
    public void NetworkDeviceIsFoundAtItsIPv6Address()
    {
      StartPrinter("::1", "001A4B000022");
      PRINTER_INFO printer = Enumerated("IP_A22", "00:1A:4B:00:00:22", "127.0.0.92");
      // The only printer answers on ::1; nothing answers at the IPv4 address 127.0.0.92.
      printer.IPv6Addresses = new string[] { "::1" };
      HPLEDMDevice device = new HPLEDMDevice(printer, null, null);

      Assert.True(device.DeviceDiscovery());
      Assert.Equal("::1", Persisted("IP_A22", "IPAddress"));
    }

    [Fact]
    public void NetworkDeviceIsFoundBySearchingForItsMacAddress()
    {
      StartPrinter("127.0.0.23", "001A4B000023");
      File.WriteAllText(NeighbourTable, "IP address       HW type     Flags       HW address            Mask     Device\n"
        + "127.0.0.24       0x1         0x2         00:1a:4b:00:00:99     *        lo\n"
        + "127.0.0.23       0x1         0x2         00:1a:4b:00:00:23     *        lo\n");
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("IP_A23", "00:1A:4B:00:00:23", "127.0.0.93"), null, null);

      Assert.True(device.DeviceDiscovery());
      Assert.Equal("127.0.0.23", device.Address);
      Assert.Equal("127.0.0.23", Persisted("IP_A23", "IPAddress"));
    }

    [Fact]
    public void ADeviceWithAnotherMacIsNotTakenAndTheAddressIsRestored()
    {
      StartPrinter("127.0.0.24", "001A4B000099");
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("IP_A24", "00:1A:4B:00:00:24", "127.0.0.94", "127.0.0.24"), null, null);

      Assert.False(device.DeviceDiscovery());
      // After the rejection, Address goes back to the first enumerated address and nothing is
      // persisted.
      Assert.Equal("127.0.0.94", device.Address);
      Assert.Null(Persisted("IP_A24", "IPAddress"));
    }

    [Fact]
    public void WsdDeviceIsFoundAtTheLocationOfItsEntry()
    {
      StartPrinter("127.0.0.25", "001A4B000025");
      // Only the second entry's friendly name contains the port name WSD-25. The expected address
      // is the host of that entry's location URL.
      foreach (string[] entry in new string[][] { new string[] { "uuid-1", "Other printer", "http://127.0.0.95:80/wsd" }, new string[] { "uuid-2", "Printer on WSD-25", "http://127.0.0.25:80/wsd" } })
      {
        using (RegistryKey wsd = Registry.LocalMachine.CreateSubKey(WsdDevices + "\\" + entry[0]))
        {
          wsd.SetValue("FriendlyName", entry[1]);
          wsd.SetValue("LocationInformation", entry[2]);
        }
      }
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("WSD-25"), null, null);

      Assert.True(device.DeviceDiscovery());
      Assert.Equal("127.0.0.25", device.Address);
    }

    [Fact]
    public void UsbDeviceIsFoundAndAnsweredOverItsStreamWhilePluggedIn()
    {
      StartPrinter("127.0.0.26", "001A4B000026");
      PlugIn("USB026", "127.0.0.26");
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("USB026"), null, null);

      Assert.True(device.DeviceDiscovery());
      Assert.Equal("<ProductConfigDyn>127.0.0.26</ProductConfigDyn>", Text(device.GetRequest(Request("/DevMgmt/ProductConfigDyn.xml"))));
      // Deleting the bus file unplugs the device, and the request then returns null rather than a
      // response.
      File.Delete(Path.Combine(Bus, "USB026"));
      Assert.Null(device.GetRequest(Request("/DevMgmt/ProductConfigDyn.xml")));
    }

    [Fact]
    public void FilePortIsDiscoveredButNeverConnectsAndAnswersNothing()
    {
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("FILE:"), null, null);

      // Discovery for a FILE connection reports success, yet DeviceDiscovery returns false because
      // the device never connects.
      Assert.True(new DiscoverDevice(device, ConnectionType.FILE, device.PortName, null, null).Discover());
      Assert.False(device.DeviceDiscovery());
      Assert.Null(device.GetRequest(Request("/DevMgmt/ProductConfigDyn.xml")));
    }
  }
}
