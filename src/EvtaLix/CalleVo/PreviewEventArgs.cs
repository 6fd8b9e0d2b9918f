using System;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
  /// <summary>
  /// Tells whether a starting or stopping preview steps fast enough to count as interactive.
  /// </summary>
  internal sealed class PreviewEventArgs : EventArgs
  {
    private static readonly PreviewEventArgs Interactive = new PreviewEventArgs(true);

    private static readonly PreviewEventArgs NotInteractive = new PreviewEventArgs(false);

    private PreviewEventArgs(bool isPreviewInInteractiveMode)
    {
      IsPreviewInInteractiveMode = isPreviewInInteractiveMode;
    }

    public bool IsPreviewInInteractiveMode { get; private set; }

    public static PreviewEventArgs For(bool isInteractiveMode)
    {
      return isInteractiveMode ? Interactive : NotInteractive;
    }
  }
}
