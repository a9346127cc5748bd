namespace HPServiceCommunicator
{
  /// <summary>
  /// What the service tells its listeners about a device.
  /// </summary>
  public static class ServiceCommunicator
  {
    /// <summary>
    /// Whether the service can reach a device.
    /// </summary>
    public enum ConnectionState
    {
      Disconnected,
      Connected
    }
  }
}
