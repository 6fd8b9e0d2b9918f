/*
 * Exports a render series as a multi-frame image document. RunExport shows a cancel dialog,
 * registers a progress job and awaits CreateRenderseriesAsync. The render loop walks every output
 * frame: it interpolates between the two surrounding keyframes, applies the result to the view
 * controller, renders a snapshot and writes it into that frame's time point. The dialog's
 * cancellation token is shared by the progress monitor and the loop, and a cancelled export yields
 * null, so no document is opened.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zenlelio.Micro.EvtaLix.Controls.Cws;
using Zenlelio.Micro.EvtaLix.Controls.Cws.Shared;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Utilities;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    internal static class CwsRenderseriesCreator
    {
        public static Task<ImageDocument> CreateRenderseriesAsync(Correlative3dController viewController,
            CwsRenderseries renderseries, RenderseriesProgress progress)
        {
            return Task.Factory.StartNew(() =>
            {
                return CreateRenderseries(viewController, renderseries, progress);
            });
        }

        static ImageDocument CreateRenderseries(Correlative3dController viewController,
            CwsRenderseries renderseries, RenderseriesProgress progress)
        {
            var newDocument = CreateCwsSnapshotCommand.CreateImageDocument("Cws3d_Series", "Cws3d_Series", viewController.Model.Volumes,
                renderseries.Width, renderseries.Height, renderseries.FrameCount);
            
            int numEntries = renderseries.Count;
            int frames = renderseries.FrameCount;
            // Frames are split evenly over the gaps between keyframes; e.g. 90 frames and 4
            // entries give 30 frames per transition. A single entry, or fewer frames than gaps,
            // still gives one frame per transition.
            var framePerTransition = Math.Max(1, frames / Math.Max(1, numEntries - 1));
            
            // Progress is counted in frames, with one Worked call per written frame.
            progress.BeginTask("Exporting render series", frames);
            for (int frame = 0; frame < frames; frame++)
            {
                // Cancellation is checked only between frames, so a frame that is already
                // rendering finishes first.
                if (progress.Token.IsCancellationRequested)
                {
                    break;
                }
                // With 90 frames and 4 entries (30 per transition), frame 45 gives idx1 1, idx2 2
                // and ratio 0.5. With 100 frames the per-transition count is 33, so frame 99
                // clamps both indices to entry 3 and shows the last keyframe. An empty series
                // makes idx1 -1, and the indexer throws.
                var idx1 = Math.Min(frame / framePerTransition, numEntries - 1);
                var idx2 = SharpDX.MathUtil.Clamp(idx1 + 1, 0, numEntries - 1);
                
                float ratio = (frame % framePerTransition) / (float)framePerTransition;

                var p1 = renderseries[idx1];
                var p2 = renderseries[idx2];

                var interpolated = CwsRenderseriesEntry.Interpolate(p1, p2, ratio);
                viewController.ApplyRenderseriesEntry(interpolated);
                
                var bmp = CreateCwsSnapshotCommand.CreateSceneSnapshot(viewController, renderseries.Width, renderseries.Height);
                CreateCwsSnapshotCommand.WriteBitmapToImageDocument(newDocument, bmp, new ImageDimensionRange(ImageDimension.TimePoints, frame, 1));
                bmp.Dispose();
                progress.Worked(1);
            }

            // A cancel that arrives after the last frame still discards the finished document.
            if (progress.Token.IsCancellationRequested)
            {
                return null;
            }
            return newDocument;
        }
        internal static async void RunExport(Zenlelio.Micro.EvtaLix.Controls.Correlative3DViewControl control)
        {
            var dialog = new RenderSeriesExportDialog();
            dialog.Owner = Window.GetWindow(control);
            // The dialog is shown through the control's dispatcher when this task runs off the UI
            // thread. If the token is already cancelled, the task does not start.
            Task.Factory.StartNew(new Action(() =>
            {
                if (control.Dispatcher.CheckAccess())
                {
                    dialog.ShowDialog();
                }
                else
                {
                    control.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { dialog.ShowDialog(); }));
                }
            }), dialog.CancellationTokenSource.Token);

            var rsProgress = new RenderseriesProgress(dialog.CancellationTokenSource.Token);
            // The job reads its percentage from the monitor; for example, 15 of 90 frames shows
            // about 16.7.
            var newJob = ProgressJob.Create(() => rsProgress.Progress * 100, () => null, null);

            rsProgress.ProgressChanged += (o, e) =>
            {
                newJob.Update();
            };

            newJob.Message = Localizer.Instance.GetString("Correlative3d_ProgressMessageSeriesExport", "Exporting correlative 3d series...");
            newJob.Name = Localizer.Instance.GetString("Correlative3d_ProgressCaptionSeriesExport", "Render Series Export");
            ApplicationJobManager.Instance.Add(newJob);
            newJob.Update();

            var resultSeries = await CreateRenderseriesAsync(control.ViewController, control.ViewController.Model.CurrentRenderseries, rsProgress);

            // Null means the export was cancelled, so the job and the dialog are removed without
            // opening a document.
            if (resultSeries == null)
            {
                ApplicationJobManager.Instance.Remove(newJob);
                dialog.Close();
                return;
            }

            // A failure to open the document is logged as a user error rather than propagated,
            // because this async void method has no caller that could observe it.
            try
            {
                OpenDocumentsManager.Instance.AddDocument(resultSeries.WithAppDispatcher());
            }
            catch (Exception e)
            {
                LocalEventLog.Instance.Add(new UserInformation(UserInformationType.UserError, e.Message));
            }

            ApplicationJobManager.Instance.Remove(newJob);
            dialog.Close();
        }
    }
}
