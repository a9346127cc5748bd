/*
 * Plugs in, discovers and starts the event listener for a USB device. Each change to the
 * last-write time of its bus file acts as an interrupt that makes the device probe
 * ProductConfigDyn again. Unplugging it must raise Connected and then Disconnected. After that,
 * plugging it back in must bring no further probes, because the listener has stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Com.HP.App.HPDevice;
using HPServiceCommunicator;
using Xunit;

namespace CyvoNexTests
{
  /// <summary>
  /// A USB device's interrupts, as its event listener polls for them.
  /// </summary>
  public class InterruptTests : Machine
  {
    [Fact]
    public void AnInterruptMakesTheDeviceProbeAgainUntilItIsUnplugged()
    {
      Printer printer = StartPrinter("127.0.0.31", "001A4B000031");
      PlugIn("USB031", "127.0.0.31");
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("USB031"), null, null);
      List<ServiceCommunicator.ConnectionState> changes = new List<ServiceCommunicator.ConnectionState>();
      device.DeviceConnectionChangeEvent += (guid, state) => changes.Add(state);
      Assert.True(device.DeviceDiscovery());
      Assert.True(device.RegisterEventListener());

      // Touched until the poller, which arms itself on its own thread, takes the interrupt.
      int touches = 0;
      Assert.True(Until(() =>
      {
        // Each touch moves the timestamp one minute further ahead, so every write differs from the
        // one seen before.
        File.SetLastWriteTimeUtc(Path.Combine(Bus, "USB031"), DateTime.UtcNow.AddMinutes(++touches));
        // More than one, because discovery's own probe already counts once.
        return printer.Requests("/DevMgmt/ProductConfigDyn.xml") > 1;
      }));
      File.Delete(Path.Combine(Bus, "USB031"));
      Assert.True(Until(() => changes.Count == 2));
      Assert.Equal("Connected Disconnected", string.Join(" ", changes));

      int probes = printer.Requests("/DevMgmt/ProductConfigDyn.xml");
      PlugIn("USB031", "127.0.0.31");
      // Gives a poller that was still running time to probe, so that an unchanged count shows the
      // listener really stopped.
      Thread.Sleep(2500);
      Assert.Equal(probes, printer.Requests("/DevMgmt/ProductConfigDyn.xml"));
    }
  }
}
