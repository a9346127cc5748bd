// Stand-in for the debug trace library (Com.HP.App.HPTools.HPDebug): every line goes, time-stamped,
// to standard output.
using System;

namespace Com.HP.App.HPTools.HPDebug
{
  /// <summary>
  /// Writes the program's trace lines.
  /// </summary>
  public static class DebugOutput
  {
    public const int TraceAlways = 1;
    public const int TraceDebug = 2;
    public const int TraceVerbose = 3;

    /// <summary>
    /// Writes one line; the message is a format only when arguments are given.
    /// </summary>
    public static void WriteLine(string message, int level = TraceAlways, params object[] args)
    {
      string text = args.Length > 0 ? string.Format(message, args) : message;
      Console.Out.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
    }
  }
}
