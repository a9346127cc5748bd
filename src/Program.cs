using System.ServiceProcess;

namespace CyvoNex
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main()
    {
      // Runs the one service in this process; it blocks until the service stops.
      ServiceBase[] ServicesToRun = new ServiceBase[] { new CyvoNex() };
      ServiceBase.Run(ServicesToRun);
    }
  }
}
