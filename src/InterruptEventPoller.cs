using System;
using System.Threading;
using System.Runtime.InteropServices;
using Com.HP.App.HPDevice;
using Com.HP.App.HPUtility;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPTools.HPDebug;

namespace CyvoNex
{
  /// <summary>
  /// Class InterruptEventPoller.  This class implement a poller that monitors for device interrupt via Multithread
  /// event(USBDeviceInterruptEvent).
  /// </summary>
  class InterruptEventPoller : MarshalByRefObject, IDisposable
  {
    /// <summary>
    /// INFINITE and WAIT_OBJECT_0 match the Win32 wait constants used with WaitForSingleObject.
    /// </summary>
    private const uint INFINITE = 0xFFFFFFFF;
    private const uint WAIT_OBJECT_0 = 0;
    private IntPtr _eventHandle;
    /// <summary>
    /// Volatile because TestConnection sets it on another thread while the polling loop reads it.
    /// </summary>
    private volatile bool _shouldStop;
    
    [DllImport("kernel32.dll")]
    public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, String lpName);

    [DllImport("kernel32.dll")]
    public static extern IntPtr SetEvent(IntPtr eventHandle);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr eventHandle);
    
    [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
    internal static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
    internal static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);
    
    private string _portName;
    private HPLEDMDevice _device;

    public InterruptEventPoller(string portName, HPLEDMDevice device)
    {
      _portName = portName;
      _device = device;
      _eventHandle = IntPtr.Zero;
    }

    // This will signal the poller of closed device's intention to stop polling for device Interrupt.
    public void RequestStop()
    {
      _shouldStop = true;
    }

    /// <summary>
    /// Poll for device interrupt(stall) event.
    /// First we call CreateEvent to create an Multithread event, and pass the event handle to the USB Streams
    /// We start a event listening thread by waitng on the event to be fired.
    /// NOTE: ***:When the device communication has recoverd from the abnormal state, we should call
    /// CloseInterrupt() ASAP to cancel the event listening thread.
    /// </summary>
    public void PollForInterruptEvent()
    {
      uint ret;

      //Create event for interrupt events used to close the DLL when an interrupt occurs
      _eventHandle = CreateEvent(IntPtr.Zero, false, false, "LEDMInterruptEvent");
      if (_eventHandle == IntPtr.Zero)
      {
        DebugOutput.WriteLine("InterruptEventPoller.PollForInterruptEvent(), error creating event");
        return;
      }
      
      DebugOutput.WriteLine("polling for interrupt event...");
      // Starts as a non-success value so an exception before the first wait is not taken as an
      // interrupt.
      ret = INFINITE;
      while (!_shouldStop)
      {
        // The interrupt is reopened on every pass because each signal closes it below.
        IntPtr handle = USBCompStreamsInterface.OpenInterrupt(_portName);
        try
        {
          USBCompStreamsInterface.WaitForInterruptEvent(_eventHandle);
          ret = WaitForSingleObject(_eventHandle, INFINITE);
        }
        catch (Exception e)
        {
          DebugOutput.WriteLine("InterruptEventPoller.PollForInterruptEvent(), broke out of WaitForSingleObject() abruptly with an exception: {0}", 1, e.Message);
          // A wait that did not end is no interrupt, whatever the previous pass returned.
          ret = INFINITE;
        }

        if (ret == WAIT_OBJECT_0)
        {
          DebugOutput.WriteLine("InterruptEventPoller.PollForInterruptEvent(), Great! An interrupt occurred!");

          Thread testConnectionThread = new Thread(new ThreadStart(TestConnection));
          testConnectionThread.Start();
          // Join keeps the loop from going on until the connection test has had its chance to
          // request a stop.
          testConnectionThread.Join();

          // Cancel runs only when the connection is lost; Close runs on every interrupt.
          if (_shouldStop)
          {
            try
            {
              USBCompStreamsInterface.CancelInterrupt();
            }
            catch (Exception e)
            {
              DebugOutput.WriteLine("InterruptEventPoller.TestConnection() exception with CancelInterrupt(): {0}", 1, e.Message);
            }
          }

          try
          {
            USBCompStreamsInterface.CloseInterrupt();
          }
          catch (Exception e)
          {
            DebugOutput.WriteLine("InterruptEventPoller.TestConnection() exception with CloseInterrupt(): {0}", 1, e.Message);
          }

          // Fired after every interrupt, whether or not the connection was lost.
          FireLEDMEventToHPDevice(null);
        }
        else
        {
          DebugOutput.WriteLine("InterruptEventPoller.PollForInterruptEvent(), Error! WaitForSingleObject() returned an unexpected result!");
        }
        // Paces reopening the interrupt to at most once per second.
        Thread.Sleep(1000); // check every second
      }
    }

    /// <summary>
    /// In order to determine if a device connection is lost, we try to call IsConnected() API to compare against known
    /// mac address.  This test is periodically repeated until it fails(indicate the device connection is lost).
    /// </summary>
    private void TestConnection()
    {
      try
      {
        // A lost connection stops the poller; an exception is logged and leaves it running.
        if (!USBCompStreamsInterface.IsConnected(_portName))
        {
          RequestStop();
        }
      }
      catch (Exception e)
      {
        DebugOutput.WriteLine("InterruptEventPoller.OpenByPort() exception: {0}", 1, e.Message);
      }
    }

    // This event will notify the opened device of device connection lost via the ProbeChange() API.
    public event LEDMUSBEventDel LEDMUSBEventDelEvent;

    /// <summary>
    /// This LEDM could potentially be blocked by bad printer(firmware) again &amp;/or not processing read event in the
    /// probe thread.  The download could be corrupted or device info is NULL
    /// So it will be really important to Handle the exception &amp; return as early possible.
    /// NOTE: ***: Only service opened device, LEDMUSBEventDelEvent is null unless our device is opened.
    /// </summary>
    /// <param name="stateinfo"></param>
    public void FireLEDMEventToHPDevice(object stateinfo)
    {
      // The handler is invoked only when something has subscribed; with no subscribers nothing
      // happens.
      LEDMUSBEventDel handler = LEDMUSBEventDelEvent;
      if (handler != null && handler.GetInvocationList().Length > 0)
      {
        // Call HP device worker steam instance to Probe device health status, upon getting these event
        // it will try to rectify the device condition.
        handler();
      }
    }

    #region IDisposable Members

    public override object  InitializeLifetimeService()
    {
 	    // Returning null keeps this remoted object alive instead of letting its lease expire.
 	    return null;
    }

    public void Dispose()
    {
      // The handle is closed but not reset to zero, so Dispose should be called only once.
      if (_eventHandle != IntPtr.Zero)
      {
        CloseHandle(_eventHandle);
      }
    }

    #endregion

    // Delegate used to notify the device of an interrupt event.
    public delegate void LEDMUSBEventDel();
  }
}
