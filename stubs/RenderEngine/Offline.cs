// Stand-in for the volume rendering engine's offline rendering (arivis.eve): a controller that
// renders a model to bitmaps of a given size, with the progress and cancellation it reports to.
// The stand-in draws nothing: its bitmaps are blank.
using System.Drawing;
using System.Windows.Forms;
using arivis.eve.model;

namespace arivis.eve
{
    public interface IOfflineRenderProgress
    {
        float Progress { get; set; }

        string Task { get; set; }
    }

    public interface ICancelationSource
    {
        bool IsCancellationRequested { get; }
    }

    public class OfflineEveController
    {
        public OfflineEveController(EveModel model, Control hostControl)
        {
            this.Model = model;
            this.HostControl = hostControl;
        }

        public EveModel Model { get; }

        public Control HostControl { get; }

        public bool IsExporting { get; private set; }

        /// <summary>
        /// The size of the volume bricks in use, as the last refresh set it.
        /// </summary>
        public int BrickSize { get; private set; }

        public void beginOfflineExportOperation(int brickSize, bool highQuality)
        {
            this.IsExporting = true;
            this.BrickSize = brickSize;
        }

        public void refreshInternalSettings(int brickSize)
        {
            this.BrickSize = brickSize;
        }

        /// <summary>
        /// Renders one frame of the given size; stops early, with a bitmap all the same, when the
        /// progress is also a cancellation source that asks to stop.
        /// </summary>
        public Bitmap runOfflineRendering(int width, int height, IOfflineRenderProgress progress)
        {
            progress.Task = "Rendering";
            if (!(progress is ICancelationSource cancelation && cancelation.IsCancellationRequested))
            {
                progress.Progress = 1f;
            }

            return new Bitmap(width, height);
        }

        public void endOfflineExportOperation()
        {
            this.IsExporting = false;
        }
    }
}
