/*
 * Drives the service through OnStart and OnStop as the service control manager would. It installs
 * registry printers, simulated network printers or USB bus files, and then reaches the published
 * devices through Remoting proxies. The tests cover publishing and discovery, answers from an
 * emulation folder, the logging of connection changes and the switching of listeners, and the
 * teardown in OnStop. Because discovery runs on a background thread, state is awaited with Until,
 * and each test stops the service in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using CyvoNex;
using ServiceCommunicationObjects;
using Xunit;

namespace CyvoNexTests
{
  /// <summary>
  /// The service as the service control manager starts and stops it, and as clients reach its devices.
  /// </summary>
  public class ServiceTests : Machine
  {
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own service.
    /// </summary>
    private global::CyvoNex.CyvoNex _service = new global::CyvoNex.CyvoNex();

    [Fact]
    public void StartPublishesAndDiscoversEveryInstalledPrinter()
    {
      StartPrinter("127.0.0.11", "001A4B000011");
      InstallPrinter("Office", "IP_127.0.0.11", "127.0.0.11", "00:1A:4B:00:00:11");
      InstallPrinter("Archive", "FILE:");
      // The count is taken before start because the log may already hold this line. The test waits
      // for the count to grow.
      int fileDiscoveries = Logged("DiscoverDevice.Discover(FILE:) Exiting");
      Control(_service, "OnStart");
      try
      {
        HPDevice office = Remote("IP_127.0.0.11");
        HPDevice archive = Remote("FILE:");
        Assert.Equal("Office", office.PrinterName);
        Assert.True(Until(() => office.IsDeviceConnected));
        Assert.Equal("127.0.0.11", Persisted("IP_127.0.0.11", "IPAddress"));
        Assert.Equal("001A4B000011", Persisted("IP_127.0.0.11", "MacAddress"));
        Assert.Equal("Archive", archive.PrinterName);
        Assert.True(Until(() => Logged("DiscoverDevice.Discover(FILE:) Exiting") > fileDiscoveries));
        Assert.False(archive.IsDeviceConnected);
      }
      finally
      {
        Control(_service, "OnStop");
      }
    }

    [Fact]
    public void AnEmulatedPortIsAnsweredFromItsFolder()
    {
      string folder = Path.Combine(Root, "emulated");
      Directory.CreateDirectory(folder);
      File.WriteAllText(Path.Combine(folder, "ProductConfigDyn.xml"), "<Emulated/>");
      InstallPrinter("Lab", "IP_127.0.0.14");
      // Must be persisted before OnStart, which reads it when it creates the device.
      AppUtilities.SetPersistedValue("IP_127.0.0.14", "EmulationFolder", folder);
      Control(_service, "OnStart");
      try
      {
        HPDevice lab = Remote("IP_127.0.0.14");
        Assert.True(Until(() => lab.IsDeviceConnected));
        Assert.Equal("<Emulated/>", Text(lab.GetRequest(Request("/DevMgmt/ProductConfigDyn.xml"))));
        // A file missing from the folder gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, lab.GetRequest(Request("/DevMgmt/Missing.xml")).ResponseCode);
        // The emulated POST answers OK, not the Created that a real printer gives.
        Assert.Equal(HttpStatusCode.OK, lab.PostRequest(Request("/Jobs", "<Job/>")).ResponseCode);
        Assert.Equal(HttpStatusCode.OK, lab.DeleteRequest(Request("/Jobs/1")).ResponseCode);
      }
      finally
      {
        Control(_service, "OnStop");
      }
    }

    [Fact]
    public void ConnectionChangesAreLoggedOnceAndSwitchTheEventListener()
    {
      StartPrinter("127.0.0.15", "001A4B000015");
      PlugIn("USB015", "127.0.0.15");
      InstallPrinter("Desk", "USB015");
      Control(_service, "OnStart");
      try
      {
        HPDevice desk = Remote("USB015");
        Assert.True(Until(() => desk.IsRegisteredForEvents));
        // Running discovery again while connected must not log Connected a second time.
        Assert.True(desk.DeviceDiscovery());
        Assert.Equal(1, Logged("printer Desk on port USB015 is Connected"));
        File.Delete(Path.Combine(Bus, "USB015"));
        Assert.True(Until(() => !desk.IsRegisteredForEvents));
        Assert.Equal(1, Logged("printer Desk on port USB015 is Disconnected"));
      }
      finally
      {
        Control(_service, "OnStop");
      }
    }

    [Fact]
    public void StopEndsTheListenersAndTakesTheDevicesOffRemoting()
    {
      StartPrinter("127.0.0.16", "001A4B000016");
      PlugIn("USB016", "127.0.0.16");
      InstallPrinter("Desk", "USB016");
      Control(_service, "OnStart");
      HPDevice desk = Remote("USB016");
      // The result is kept and asserted only after OnStop, so the service is stopped even if
      // registration never happened.
      bool registered = Until(() => desk.IsRegisteredForEvents);
      Control(_service, "OnStop");
      Assert.True(registered);
      Assert.Equal(1, Logged("UnregisterEventListener(USB016) - Exiting: True"));
      // Once the device is disconnected, any call through the proxy throws.
      Assert.ThrowsAny<Exception>(() => desk.PrinterName);
      // OnStop must also have unregistered the IPC channel.
      Assert.Empty(ChannelServices.RegisteredChannels);
    }
  }
}
