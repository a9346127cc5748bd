using Microsoft.Win32;

namespace CyvoNex
{
  /// <summary>
  /// Values kept per port from one run to the next, under HKLM\SOFTWARE\CyvoNex\Ports\&lt;portName&gt;.
  /// </summary>
  public static class AppUtilities
  {
    private const string PortsKey = "SOFTWARE\\CyvoNex\\Ports\\";

    /// <summary>
    /// The value stored for the port, or null when there is none.
    /// </summary>
    public static string GetPersistedValue(string portName, string valueName)
    {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PortsKey + portName))
      {
        return key == null ? null : key.GetValue(valueName) as string;
      }
    }

    /// <summary>
    /// Stores the value for the port; a null value removes it.
    /// </summary>
    public static void SetPersistedValue(string portName, string valueName, string value)
    {
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PortsKey + portName))
      {
        if (value == null)
        {
          key.DeleteValue(valueName, false);
        }
        else
        {
          key.SetValue(valueName, value);
        }
      }
    }
  }
}
