using System.Runtime.CompilerServices;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.ArivisViewer.Controller
{
  /// <summary>
  /// Logs the start and end of the calling method at debug level.
  /// </summary>
  internal static class DiverseExtensions
  {
    public static void DebugEntry(this ILog2 log, [CallerMemberName] string methodName = null)
    {
      log.DebugEntry(methodName);
    }

    public static void DebugExit(this ILog2 log, [CallerMemberName] string methodName = null)
    {
      log.DebugExit(methodName);
    }
  }
}
