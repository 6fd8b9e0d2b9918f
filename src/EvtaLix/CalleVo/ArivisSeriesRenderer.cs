/*
 * Renders a list of per-frame 3D view settings into one multi-frame BGRA image document, or
 * captures a single snapshot of the current 3D view. CreateSeriesAsync wraps the nested
 * RenderTheSeries function in a job and starts it on a cancellation token source. When the job
 * ends, a continuation runs FinishSeries on the caller's synchronization context; it clears the
 * running state and either adds the output to the open documents or logs a cancellation or an
 * error. A static flag, shared by all instances and checked and set under a lock on the type, lets
 * only one series start at a time. Each instance also keeps a map from render task to token
 * source, which AbortAsync and Dispose use to cancel its own jobs. The owner adapter is the only
 * route to the live renderer: it supplies the image, the render sizes, the offline models, the
 * data reader, screenshots and the logo state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using arivis.eve;
using arivis.eve.data;
using arivis.eve.model;
using Zenlelio.Micro.Document;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.ViewModels;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Zenlelio.Micro.Metadata;
using Zenlelio.Micro.Processing;
using Zenlelio.Micro.Processing.Components;
using Zenlelio.Micro.Processing.Reflection;
using Zenlelio.Micro.Utilities;
using Zenlelio.Micro.Reflection;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Holds two WPF commands over the same logic: one starts a series render and one takes a
    /// snapshot. Each instance keeps its own running-task map, while the "series running" flag is
    /// static and therefore spans all instances.
    /// </summary>
    internal sealed class ArivisSeriesRenderer : ISeriesRenderer, IDisposable
    {
        /// <summary>
        /// The frame dimension.
        /// </summary>
        private const ImageDimension FrameDimension = ImageDimension.T;

        /// <summary>
        /// Is series is running in progress.
        /// </summary>
        private static bool isSeriesRunning;

        /// <summary>
        /// Executes CreateSeriesAsync for the series passed as the command parameter. CanExecute is
        /// CanCreateSeries, so the command disables itself while any instance renders a series.
        /// </summary>
        [NotNull]
        private readonly RelayCommand<Render3dSeries> createSeriesCommand;

        /// <summary>
        /// The single source of live renderer state, such as the image, sizes, models, reader and
        /// logo. The same object is handed to every RenderTheSeries this instance creates.
        /// </summary>
        [NotNull]
        private readonly IArivisSeriesRendererOwner owner;

        /// <summary>
        /// Its execute action stores the snapshot task back on the parameter object, so the caller
        /// can await the result and honour its fixed resolution and token.
        /// </summary>
        [NotNull]
        private readonly RelayCommand<Image3dViewModel.StartNewSnapshotCommandParameters> startNewSnapshotCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="ArivisSeriesRenderer"/> class.
        /// </summary>
        /// <param name="renderer">The renderer.</param>
        public ArivisSeriesRenderer([NotNull] ArivisRenderer renderer)
            : this(new ArivisSeriesRenderer.ArivisSeriesRendererOwner(renderer))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArivisSeriesRenderer"/> class.
        /// </summary>
        /// <param name="renderer">The renderer.</param>
        /// <exception cref="System.ArgumentNullException">renderer</exception>
        public ArivisSeriesRenderer([NotNull] IArivisSeriesRendererOwner renderer)
        {
            // Both public constructors end up here; the ArivisRenderer overload wraps its argument
            // in the private owner adapter first.
            if (renderer == null)
            {
                throw new ArgumentNullException("renderer");
            }

            this.owner = renderer;
            // The returned task is dropped here, and so is a null result when a series already
            // runs. Failures are still observed by the OnlyOnFaulted continuation that
            // CreateSeriesAsync attaches.
            this.createSeriesCommand = new RelayCommand<Render3dSeries>(
                series =>
                {
                    this.CreateSeriesAsync(series);
                },
                this.CanCreateSeries);
            // CanCreateSeries(null) returns true whatever the running flag is, so this command's
            // CanExecute is always true.
            this.startNewSnapshotCommand = new RelayCommand<Image3dViewModel.StartNewSnapshotCommandParameters>(
                args => args.SnapshotTask = this.CreateSnapshotAsync(args.FixedResolution, args.CancellationToken),
                args => this.CanCreateSeries(null));
        }

        [NotNull]
        public ICommand CreateSeriesCommand
        {
            // The field is never reassigned, so the same command instance is returned on every
            // call, which WPF bindings can rely on.
            get { return this.createSeriesCommand; }
        }

        public ICommand StartNewSnapshotCommand
        {
            get { return this.startNewSnapshotCommand; }
        }

        /// <summary>
        /// Set to true when this instance starts a series. It is reset in FinishSeries, or in
        /// CreateSeriesAsync's catch if the finishing continuation was never chained.
        /// </summary>
        public bool IsRunning
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether is series running.
        /// </summary>
        private static bool IsSeriesRunning
        {
            get
            {
                // Backed by a static field, so one render in any instance blocks new series in all
                // instances.
                return isSeriesRunning;
            }

            set
            {
                isSeriesRunning = value;
                // Makes WPF re-query CanExecute on every command, so the create-series command is
                // enabled or disabled at once when the flag flips.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Maps each render continuation task to the token source that can cancel it.
        /// CreateSeriesAsync adds entries and FinishSeries removes them; every access locks the
        /// dictionary because these run on different threads.
        /// </summary>
        [NotNull]
        private readonly Dictionary<Task, CancellationTokenSource> runningTasks = new Dictionary<Task, CancellationTokenSource>();

        /// <summary>
        /// Determines whether [can create series] [the specified series].
        /// </summary>
        /// <param name="series">The series.</param>
        /// <returns><c>true</c> if [can create series] [the specified series]; otherwise, <c>false</c>.</returns>
        public bool CanCreateSeries([CanBeNull]Render3dSeries series)
        {
            // Worked cases: with a null series (a snapshot) the result is true; with a series and
            // no render running it is true; with a series while IsSeriesRunning is true it is
            // false.
            return series == null || !IsSeriesRunning;
        }

        /// <summary>
        /// Creates a 3dxl image series from <paramref name="series"/>, which may be <c>null</c>, in which case only a snapshot is generated.
        /// </summary>
        /// <param name="series">A series description determining backgrounds, colors, levels and rotations to use.</param>
        /// <param name="token">The optional token to control running render.</param>
        /// <returns>The task that generates the ImageDocument.</returns>
        [CanBeNull]
        public Task<ImageDocument> CreateSeriesAsync([CanBeNull] Render3dSeries series, CancellationToken? token = null)
        {
            // A null series means a snapshot. The snapshot is shown in the open documents, and no
            // flag or running task is touched.
            if (series == null)
            {
                return this.CreateSnapshotAsync(token: token, showResult: true);
            }

            // The check and the set happen under a single lock on the type object, so two callers,
            // even on different instances, cannot both pass the check before either sets the
            // static flag.
            lock (typeof(ArivisSeriesRenderer))
            {
                if (!this.CanCreateSeries(series))
                {
                    // A null return, not an exception, tells the caller that another series is
                    // already running.
                    return null;
                }

                this.IsRunning = true;
                ArivisSeriesRenderer.IsSeriesRunning = true;
            }

            // Stays null until the FinishSeries continuation exists. The catch block uses this to
            // decide whether it must undo the running flags itself.
            Task<ImageDocument> result = null;
            try
            {
                // A caller token that can be canceled is linked, so canceling it also cancels the
                // job. Otherwise a fresh source is made so that AbortAsync still has something to
                // cancel.
                var cts = token.HasValue && token.Value.CanBeCanceled
                              ? CancellationTokenSource.CreateLinkedTokenSource(token.Value)
                              : new CancellationTokenSource();

                // The function's constructor already creates the multi-frame output document and
                // an offline model from the owner. From here on it owns them, until FinishSeries
                // disposes or hands them over.
                ArivisSeriesRenderer.RenderTheSeries renderTheSeries = new ArivisSeriesRenderer.RenderTheSeries(this.owner, series);

                // Chains job decorations (audit trail, application metadata, local event log,
                // image state and job manager display) around the render function, then builds the
                // runnable function.
                GeneralizedFunction function = new GeneralizedFunctionBuilder(renderTheSeries)
                    .WithAuditTrail()
                    .WithApplicationMetadata()
                    .WithLocalEventLog()
                    .WithImageState()
                    .WithShowInJobManager()
                    .GetFunction();

                // Starts the job with the source's token, which AbortAsync or the linked caller
                // token can trigger.
                var task = function.StartTaskAsync(cts.Token);
                // The continuation takes the cts token lazily, so a cancel leaves this task
                // canceled only once the job has ended. FinishSeries then runs and reports the
                // cancellation.
                var renderTask = task.ContinueWith(
                    t =>
                        {
                            // Yields the output document whatever the job's outcome. FinishSeries
                            // decides success from CompletionStatus, not from this value.
                            return renderTheSeries.Output;
                        },
                    cts.Token,
                    TaskContinuationOptions.LazyCancellation,
                    TaskScheduler.Default);

                lock (this.runningTasks)
                {
                    // The entry is added before the FinishSeries continuation is attached, so
                    // FinishSeries's Remove always finds it even when the render has already
                    // completed.
                    this.runningTasks.Add(renderTask, cts);
                }

                // CancellationToken.None and no continuation options make FinishSeries run after a
                // canceled or faulted render too, so the running flags are always reset.
                // FromCurrentSynchronizationContext throws when the calling thread has no context;
                // the catch then resets the flags because result is still null.
                result = renderTask.ContinueWith(t => this.FinishSeries(renderTheSeries, t, cts.Token), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
                // The command lambda discards the returned task, so this continuation is the only
                // observer of an exception thrown by FinishSeries in that case.
                result.ContinueWith(
                    t =>
                        {
                            // Make sure an AggregateException is observed.
                            var dummy = t.Exception;
                        },
                    TaskContinuationOptions.OnlyOnFaulted);
                // The task completes with the added document on success. It is canceled when
                // FinishSeries throws OperationCanceledException and faulted when the job failed.
                return result;
            }
            catch
            {
                // If result is already set, FinishSeries will clear the flags itself, so they are
                // only cleared here when setup failed earlier.
                if (result == null)
                {
                    this.IsRunning = false;
                    lock (typeof(ArivisSeriesRenderer))
                    {
                        ArivisSeriesRenderer.IsSeriesRunning = false;
                    }
                }

                // The bare throw rethrows the original exception with its stack after the cleanup.
                throw;
            }
        }

        /// <summary>
        /// Creates a 3dxl image series shapshot.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <param name="token">The token.</param>
        /// <param name="showResult">if set to <c>true</c> [show result].</param>
        /// <returns>The task that generates the ImageDocument.</returns>
        [CanBeNull]
        public Task<ImageDocument> CreateSnapshotAsync(Size? size = null, CancellationToken? token = null, bool showResult = false)
        {
            // CanCreateSeries(null) returns true, so this guard does not depend on a running
            // series, and snapshots are possible during a series render.
            if (!this.CanCreateSeries(null))
            {
                return null;
            }

            // All the work runs synchronously on the calling thread. The completion source only
            // wraps the result or the failure in an already completed task.
            TaskCompletionSource<ImageDocument> completionSource = new TaskCompletionSource<ImageDocument>();
            try
            {
                // Returns null when the owner has no image, so the task then completes with a null
                // document.
                var image = this.CreateSceneSnapshot(size);
                completionSource.TrySetResult(image);
                // Only the path from CreateSeriesAsync(null) sets showResult. The snapshot command
                // leaves the document for its caller.
                if (showResult)
                {
                    OpenDocumentsManager.Instance.AddDocument(image);
                }
            }
            catch (Exception e)
            {
                // Failures are reported both as a user-facing message and as an error event. They
                // reach the caller through the faulted task, not as a thrown exception.
                LocalEventLog.Instance.Add(new UserInformation(UserInformationType.UserError, e.Message));
                LocalEventLog.Instance.Add(LocalEventType.Error, e);
                completionSource.TrySetException(e);
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        public void Dispose()
        {
            // Cancels and waits for every running job of this instance before returning.
            this.Dispose(true);
        }

        /// <summary>
        /// Aborts the running jobs.
        /// </summary>
        public Task AbortAsync()
        {
            // The lock keeps FinishSeries from removing entries while they are enumerated and
            // while the task list is copied.
            lock (this.runningTasks)
            {
                foreach (var kvp in this.runningTasks)
                {
                    // Cancels every registered job. Because of LazyCancellation, each render task
                    // turns canceled only after its job has really ended.
                    kvp.Value.Cancel();
                }

                // ToArray takes a copy of the keys inside the lock. The returned task ends when
                // every one of them has ended, and it is canceled if any of them was canceled.
                return Task.WhenAll(this.runningTasks.Select(item => item.Key).ToArray());
            }
        }

        [NotNull]
        private static string GenerateUniqueName(
            [NotNull] string firstName,
            [NotNull] string numberedNameFormat)
        {
            // Starts with firstName and collects the names of all open documents in upper case, so
            // the comparison ignores case.
            var generatedName = firstName;
            var names = OpenDocumentsManager.Instance.OpenDocuments
                .WhereNotNull()
                .Select(document => document.Name)
                .WhereNotNull()
                .Select(name => name.ToUpperInvariant())
                .ToList();

            int genericNameNumber = 1;
            // Example: firstName "Cells (Turntable)" and format "Cells (Turntable {0:D})". If the
            // first is taken the result is "Cells (Turntable 1)"; if that is taken as well it
            // becomes "Cells (Turntable 2)", and so on.
            while (names.Contains(generatedName.ToUpperInvariant()))
            {
                generatedName = string.Format(CultureInfo.InvariantCulture, numberedNameFormat, genericNameNumber);
                genericNameNumber++;
            }

            return generatedName;
        }

        private static string BuildUniqueDocumentName(string sourceDocumentName, string seriesName)
        {
            // Builds "source (series)" as the first choice, with "source (series n)" as the
            // numbered fallback for GenerateUniqueName.
            return GenerateUniqueName(
                sourceDocumentName + " (" + seriesName + ")",
                sourceDocumentName + " (" + seriesName + " {0:D})");
        }

        /// <summary>
        /// Creates a new image document with the given name and dimensions (T, X, Y).
        /// </summary>
        /// <param name="name">The name of the new image document.</param>
        /// <param name="width">The width of the image.</param>
        /// <param name="height">The height of the image.</param>
        /// <param name="sourceMetadata">The source metadata, from which some properties are copied to the new metadata.</param>
        /// <param name="depth">The depth of the image (used for T).</param>
        /// <returns>An image document object.</returns>
        [NotNull]
        private static ImageDocument CreateNewImageDocument(string name, int width, int height, ImageMetadataStore sourceMetadata, int depth = 1)
        {
            // The X and Y sizes come from width and height, and the frame dimension T gets depth
            // planes. A snapshot uses the default single plane.
            var bounds = new SubsetBounds(width, height);
            bounds.SetSize(FrameDimension, depth);
            // Bgra8888 matches the byte order of a bitmap locked as Format32bppArgb, so the pixels
            // can be copied without conversion.
            var imd = new ImageDocument(PixelType.Bgra8888, bounds)
                {
                    Name = name
                };
            try
            {
                // Works on a clone so the source document's metadata is not changed. The scaling,
                // codec tags, display settings, views, layers, image information and viewer
                // settings are cleared, and only the remaining properties are merged into the new
                // document.
                var meta = sourceMetadata.Clone();
                meta.Scaling = null;
                meta.RawCodecTags = null;
                meta.DisplaySetting = null;
                meta.Views.Clear();
                meta.Layers.Clear();
                meta.Information.Image.Clear();
                meta.Information.ViewerSettings.Clear();

                imd.Metadata.Merge(meta);

                return imd;
            }
            catch
            {
                // The document is not returned on failure, so it is disposed here before the
                // exception is rethrown.
                imd.Dispose();
                throw;
            }
        }

        private static string GetName([NotNull]Render3dSeries series)
        {
            // Every '#' in the localized series name becomes a space, and this result is used in
            // document and job names.
            return series.LocalizedName.Replace('#', ' ');
        }

        private static string GetName([NotNull] ImageDocument sourceImage)
        {
            var name = sourceImage.Name;

            // Documents without a name fall back to a fixed English label.
            if (name == null)
            {
                name = "Unnamed image";
            }
            else
            {
                // Cuts at the last dot only when some dot comes after the first character. For
                // example "cells.v2.czi" becomes "cells.v2", while ".hidden" and ".a.b" are kept
                // unchanged.
                if (name.IndexOf('.') > 0)
                {
                    name = name.Substring(0, name.LastIndexOf('.'));
                }
            }

            return name;
        }

        private static void WriteBitmapToImageDocument(ImageDocument imd, Bitmap b, ImageDimensionRange frameRange = null)
        {
            // The copy always covers the whole bitmap, from its origin to its full width and
            // height.
            var acc = imd.CreateAccessor();
            var areaRect = new Int32Rect(0, 0, b.Width, b.Height);
            // The bitmap is locked read-only as 32bpp ARGB, whatever its own pixel format is, so
            // Scan0 and Stride describe 4-byte pixels.
            var bitmapData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // Snapshots pass no frame range, and WhereNotNull drops it, so only X and Y are
            // bounded. A series frame adds a single-plane T range to select its target plane.
            var bounds = new SubsetBounds(
                new[]
                    {
                        new ImageDimensionRange(ImageDimension.X, areaRect.X, areaRect.Width),
                        new ImageDimensionRange(ImageDimension.Y, areaRect.Y, areaRect.Height),
                        frameRange
                    }.WhereNotNull());
            // The buffer length is Stride × Height bytes. For example, 800×600 at 3200-byte stride
            // gives 1,920,000 bytes.
            acc.CopyPixelsFromBuffer(bounds, Int32Rect.Empty, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride, PixelType.Bgra8888, areaRect, Int32Rect.Empty);
            // Unlocked only after the copy, because the copy reads straight from the locked Scan0
            // memory.
            b.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///   <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Only managed disposal does anything. It cancels this instance's jobs and blocks
            // until their render tasks end.
            if (disposing)
            {
                try
                {
                    // Wait throws an AggregateException when any aborted task ended canceled or
                    // faulted. That is the expected outcome of an abort, so it is swallowed.
                    this.AbortAsync().Wait();
                }
                catch (AggregateException)
                {
                    // ignore aborted task exception
                }

                // Clears any entries left behind, so later FinishSeries calls find nothing to
                // remove.
                this.runningTasks.Clear();
            }
        }

        /// <summary>
        /// Finishes a finished series call.
        /// </summary>
        /// <param name="function">The function.</param>
        /// <param name="renderTask">The render task.</param>
        /// <param name="token">The token.</param>
        private ImageDocument FinishSeries(ArivisSeriesRenderer.RenderTheSeries function, Task renderTask, CancellationToken token)
        {
            // Both names are read first because the function is disposed in the finally block
            // below.
            var sourceDocumentName = function.SourceDocumentName;
            var seriesName = function.SeriesName;

            // Removes the key that was registered in CreateSeriesAsync; renderTask here is that
            // same continuation task.
            lock (this.runningTasks)
            {
                this.runningTasks.Remove(renderTask);
            }

            // The flags are reset before any exception is thrown below, so a failed or canceled
            // series still re-enables the create command.
            this.IsRunning = false;
            lock (typeof(ArivisSeriesRenderer))
            {
                ArivisSeriesRenderer.IsSeriesRunning = false;
            }

            try
            {
                // The token check also catches an abort that arrived while the job was finishing,
                // when the function itself may not report Canceled.
                if (function.CompletionStatus == CompletionStatus.Canceled || token.IsCancellationRequested)
                {
                    var cancelMessage = Localizer.Instance.GetStringFormat("Image3dViewControl_RenderSeriesLogCancelFormat", "Rendering series {0} ({1}) was canceled.", seriesName, sourceDocumentName);
                    LocalEventLog.Instance.Add(new UserInformation(UserInformationType.Information, cancelMessage));
                    // Throwing makes the result task end without a document once the cancellation
                    // has been logged; the unused output is released.
                    function.Output.Dispose();
                    throw new OperationCanceledException();
                }

                // Naming is done now, not at construction, so uniqueness is checked against the
                // documents open at finish time.
                if (function.CompletionStatus == CompletionStatus.Succeeded)
                {
                    // Succeeded
                    var imageDocument = function.Output;
                    // Marks the new document as modified, so it is treated as unsaved.
                    imageDocument.IsModified = true;
                    imageDocument.Name = BuildUniqueDocumentName(sourceDocumentName, seriesName);
                    OpenDocumentsManager.Instance.AddDocument(imageDocument);
                    return imageDocument;
                }

                // Reached for any status other than Canceled or Succeeded.
                var message = Localizer.Instance.GetStringFormat("Image3dViewControl_RenderSeriesLogErrorFormat", "Rendering series {0} ({1}) threw an exception.", seriesName, sourceDocumentName);
                LocalEventLog.Instance.Add(new UserInformation(UserInformationType.UserError, message));
                LocalEventLog.Instance.Add(LocalEventType.Error, function.LastError);
                // Reached when the job neither succeeded nor was canceled. LastError is logged and
                // rethrown wrapped; the unused output is released.
                function.Output.Dispose();
                throw new AggregateException(function.LastError);
            }
            finally
            {
                // The function is disposed on every path. This deactivates its offline model. The
                // output document is disposed above only on failure or cancel, because on success
                // it belongs to the open documents.
                function.Dispose();
            }
        }

        /// <summary>
        /// Creates a scene snapshot.
        /// </summary>
        /// <param name="size">The optional export size.</param>
        /// <returns>The image document.</returns>
        private ImageDocument CreateSceneSnapshot(Size? size)
        {
            // Without a source image there is nothing to snapshot; callers receive null.
            if (this.owner.Image == null)
            {
                return null;
            }

            // The live view's logo visibility is saved here and restored in finally, so changing
            // it for the export never persists, even if capture fails.
            var visibleBefore = this.owner.IsLogoVisible;
            try
            {
                this.owner.IsLogoVisible = Render3dRendererConfiguration.IsLogoInExport;
                // The full screenshot is captured at the live view's own size.
                var screenshot = this.owner.GetFullScreenshot();
                if (size.HasValue)
                {
                    // Width and height are truncated to int, so 800.7 × 600.2 gives an 800 × 600
                    // bitmap. The screenshot is stretched to fill it.
                    var newBitmap = new Bitmap((int)size.Value.Width, (int)size.Value.Height);
                    using (var graphics = System.Drawing.Graphics.FromImage(newBitmap))
                    {
                        graphics.DrawImage(screenshot, 0, 0, newBitmap.Width, newBitmap.Height);
                    }

                    // The original screenshot is no longer needed after scaling, so it is disposed
                    // and replaced by the scaled copy.
                    screenshot.Dispose();
                    screenshot = newBitmap;
                }

                var snapshotName = Localizer.Instance.GetString("Render3dSeries_Snapshot", "Snapshot");
                var sourceDocumentName = GetName(this.owner.Image);
                // Gives names such as "cells (Snapshot)", or "cells (Snapshot 1)" when that name
                // is already open.
                var uniqueDocumentName = BuildUniqueDocumentName(sourceDocumentName, snapshotName);

                // A snapshot is a single-frame document sized to the final bitmap, with metadata
                // derived from the source image.
                var imd = CreateNewImageDocument(uniqueDocumentName, screenshot.Width, screenshot.Height, this.owner.Image.Metadata);
                WriteBitmapToImageDocument(imd, screenshot);
                // The pixels have already been copied into the document, so the bitmap can be
                // released.
                screenshot.Dispose();

                return imd;
            }
            finally
            {
                this.owner.IsLogoVisible = visibleBefore;
            }
        }

        /// <summary>
        /// The job body run by the generalized function framework. It holds a frozen copy of
        /// everything one series render needs, plus the output document, which it fills frame by
        /// frame along T.
        /// </summary>
        [Function("Render Series 3Dxl")]
        private sealed class RenderTheSeries : FunctionBase, IXPersistable
        {
            private readonly IArivisSeriesRendererOwner owner;

            /// <summary>
            /// Per-frame view settings, materialized once at construction. The frame count drives
            /// both the loop and the progress steps.
            /// </summary>
            private readonly IReadOnlyList<Render3dSettings> frames;

            /// <summary>
            /// The render size in pixels, taken from the series' fixed resolution or from the live
            /// model's render size.
            /// </summary>
            private readonly int targetHeight;

            private readonly int targetWidth;

            private readonly string sourceDocumentName;

            private readonly string seriesName;

            private readonly ImageDocument input;

            /// <summary>
            /// Created in the constructor with one T plane per series frame. FinishSeries gives it
            /// to the open documents on success and disposes it otherwise.
            /// </summary>
            private readonly ImageDocument output;

            /// <summary>
            /// The series' audit trail, which SaveToXml copies after the width and height elements.
            /// </summary>
            private readonly IXStorage xml;

            private string extractSurfaceMessage;

            /// <summary>
            /// A copy of the live model made at construction. It is deactivated in Dispose and also
            /// at the end of RunRenderSeriesExport.
            /// </summary>
            private readonly EveModel offlineModel;

            /// <summary>
            /// Initializes a new instance of the <see cref="ArivisSeriesRenderer.RenderTheSeries"/> class.
            /// </summary>
            /// <param name="renderer">The renderer.</param>
            /// <param name="series">The series.</param>
            public RenderTheSeries(ArivisRenderer renderer, Render3dSeries series)
                : this(new ArivisSeriesRenderer.ArivisSeriesRendererOwner(renderer), series)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ArivisSeriesRenderer.RenderTheSeries"/> class.
            /// </summary>
            /// <param name="owner">The renderer.</param>
            /// <param name="series">The series.</param>
            public RenderTheSeries(IArivisSeriesRendererOwner owner, Render3dSeries series)
            {
                // Constructor. For example, a fixed resolution of 1920.6 × 1080 gives a target of
                // 1920 × 1080; without one, the live model's render width and height are used.
                this.owner = owner;
                var numberOfFrames = series.NumberOfFrames;
                Size? fixedResolution = series.FixedResolution;
                if (!fixedResolution.HasValue)
                {
                    this.targetWidth = owner.DefaultRenderWidth;
                    this.targetHeight = owner.DefaultRenderHeight;
                }
                else
                {
                    this.targetWidth = (int)(fixedResolution.Value.Width);
                    this.targetHeight = (int)(fixedResolution.Value.Height);
                }

                // The owner must have an image: its metadata seeds the output, and it also becomes
                // Input.
                var sourceDocument = owner.Image;
                // The document starts with the raw series name; FinishSeries replaces it with a
                // unique display name on success.
                var output = CreateNewImageDocument(
                    series.Name,
                    this.targetWidth,
                    this.targetHeight,
                    sourceDocument.Metadata,
                    numberOfFrames);

                this.input = owner.Image;
                this.output = output;
                // ToList freezes the frame settings now, so later changes to the series do not
                // affect a running render.
                this.frames = series.GetFrames().ToList();
                this.IsProgressIndeterminate = true;

                this.sourceDocumentName = GetName(sourceDocument);
                this.seriesName = GetName(series);
                this.ProgressMessage = Localizer.Instance.GetString("Image3dViewControl_RenderProgressMessage", "Rendering...");
                // Depends on sourceDocumentName and seriesName, which are assigned just above, so
                // this line must stay after them.
                this.Name = Localizer.Instance.GetStringFormat("3Dxl_RenderSeriesJobNameFormat", "3D Render Series ({0}): {1}", this.SeriesName, this.SourceDocumentName);

                this.xml = series.GetAuditTrail();

                // The offline model is copied on the constructing thread. The export later
                // modifies only this copy, not the live model.
                this.offlineModel = this.owner.CreateOfflineModel();
            }

            [FunctionProperty(
                FunctionPropertyCategories.Suggested
                | FunctionPropertyCategories.Results
                | FunctionPropertyCategories.Standard
                | FunctionPropertyCategories.Interactive)]
            public ImageDocument Output
            {
                get
                {
                    return this.output;
                }
            }

            [FunctionProperty(
                FunctionPropertyCategories.Standard
                | FunctionPropertyCategories.Suggested
                | FunctionPropertyCategories.AuditTrail
                | FunctionPropertyCategories.Interactive)]
            public ImageDocument Input
            {
                get
                {
                    return this.input;
                }
            }

            public string SourceDocumentName
            {
                get
                {
                    return this.sourceDocumentName;
                }
            }

            public string SeriesName
            {
                get
                {
                    return this.seriesName;
                }
            }

            [NotNull]
            private string ExtractSurfaceMessage
            {
                get
                {
                    // Resolved and cached on first use, which is the first frame that needs a
                    // surface.
                    return this.extractSurfaceMessage ?? (this.extractSurfaceMessage = Localizer.Instance.GetString("3Dxl_ExtractIsoSurface_ProgressMessage", "Calculating iso-surface..."));
                }
            }

            /// <inheritdoc/>
            void IXPersistable.LoadFromXml(IXStorage st)
            {
                // Only saving is supported; loading this function from XML always throws.
                throw new NotSupportedException();
            }

            /// <inheritdoc/>
            public void SaveToXml(IXStorage st)
            {
                // The children are taken from a clone and detached, so the stored audit trail is
                // not changed. Width and Height are written first and the series' own elements
                // follow them.
                var clone = this.xml.Clone();
                var children = clone.GetElements();
                clone.RemoveNodes();
                st.SetElementValue("Width", this.targetWidth);
                st.SetElementValue("Height", this.targetHeight);

                foreach (var child in children)
                {
                    st.AddElement(child);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Deactivates the offline model. RunRenderSeriesExport's finally block does
                    // the same, so this runs after it on the normal path.
                    this.offlineModel.SetDataModelInactive();
                }

                base.Dispose(disposing);
            }

            /// <inheritdoc/>
            protected override void ExecuteCore()
            {
                // The adapter yields a token tied to this function's cancellation, and the using
                // block releases it once the render returns or throws.
                using (var cancellation = CancellationAdapter.Create(this))
                {
                    this.RunRenderSeriesExport(cancellation.Token);
                }
            }

            /// <summary>
            /// Returns a suitable imageAccessor that can be used for timing information of the sequence extraction.
            /// </summary>
            /// <param name="reader">The data reader.</param>
            /// <param name="channelSettings">The channel settings.</param>
            /// <returns>The timing image accessor.</returns>
            private static ImageAccessor GetTimingImageAccessor(EveDataReader reader, Render3dChannelSettingCollection channelSettings)
            {
                // Starts from a copy of the reader bounds with a single Z plane, and then tries to
                // narrow it to one channel.
                var bounds = reader.CloneBounds();
                bounds.SizeZ = 1;

                foreach (var i in Enumerable.Range(bounds.StartC, bounds.SizeC))
                {
                    // Channel settings are indexed by absolute channel number and the scan stops
                    // at the end of the list. Example: for channels 0–2 with only setting 1
                    // selected, the bounds become StartC 1, SizeC 1; with none selected, all
                    // channels are kept.
                    if (i >= channelSettings.Count)
                    {
                        break;
                    }

                    if (channelSettings[i].IsSelected)
                    {
                        bounds.StartC = i;
                        bounds.SizeC = 1;
                        break;
                    }
                }

                var accessor = reader.Image.CreateAccessor(bounds);
                // If the narrowed bounds hold no data blocks, the whole reader bounds are used, so
                // an acquisition time is always available.
                return accessor.GetSubBlocks().Any() ? accessor : reader.Image.CreateAccessor(reader.CloneBounds());
            }

            /// <summary>
            /// Applies the clipping.
            /// </summary>
            /// <param name="offlineModel">The offline model.</param>
            /// <param name="clipping">The clipping.</param>
            private static void ApplyClipping(arivis.eve.model.EveModel offlineModel, Render3dClippingCollection clipping)
            {
                // Applies the matching clipping entry to the model slice for every ImagePlane
                // value.
                foreach (ImagePlane dim in Enum.GetValues(typeof(ImagePlane)))
                {
                    var slice = offlineModel.RenderSettings.GetSlice(dim);
                    slice.Apply(clipping[dim], offlineModel.RenderSettings);
                }
            }

            /// <summary>
            /// Makes sure each visible surface channel has an iso-surface for the current frame and
            /// level. Surfaces are reused across frames while frame and level stay the same.
            /// </summary>
            private static void RunSurfaceExtraction(arivis.eve.model.EveModel offlineModel, EveDataReader dataReader, Render3dSettings currentSettings, ISet<Surface> isoSurfaces)
            {
                var frame = offlineModel.RenderSettings.CurrentFrame;
                var channelsToHide = new List<int>();
                var extractChannels = new List<Channel>();

                var channelSettings = currentSettings.ChannelSettings;
                for (int c = 0; c < dataReader.GetChannelCount(); c++)
                {
                    // Only channels present both in the data and in the settings are handled; the
                    // rest are ignored.
                    if (channelSettings.Count <= c)
                    {
                        break;
                    }

                    var channelSetting = channelSettings[c];
                    // A surface matches when its channel and frame are equal and its threshold
                    // equals SurfaceLevel × 2.55 within 1e-5. For example, level 40 matches
                    // threshold 102.
                    var existingSurface = isoSurfaces.Any(
                        surface => surface.Channel == c
                                   && surface.Frame == frame
                                   && Math.Abs(surface.Threshold - channelSetting.SurfaceLevel * 2.55) < 0.00001);

                    var surfaceVisibility = channelSetting.IsSurfaceVisible(currentSettings.SelectedRenderMode == Render3dMode.Mixed);
                    // A visible channel without a matching surface is marked for extraction, and
                    // its old surface, if any, is dropped from both the set and the model
                    // geometry.
                    if (!existingSurface && surfaceVisibility)
                    {
                        channelsToHide.Add(c);

                        // remove old surface
                        var removeIsoSurface = isoSurfaces.FirstOrDefault(iso => iso.Channel == c);
                        if (removeIsoSurface != null)
                        {
                            isoSurfaces.Remove(removeIsoSurface);

                            var removeInstance = removeIsoSurface.GeometricRepresentation;
                            if (removeInstance != null)
                            {
                                offlineModel.RenderSettings.Geometry.removeGeometryInstance(removeInstance);
                            }
                        }
                    }

                    // A Channel config is built for every handled channel, not only for those to
                    // extract, because SurfaceRenderer below needs the whole list.
                    var channel = new Channel(string.Empty)
                                      {
                                          SurfaceLevel = channelSetting.SurfaceLevel,
                                          Color = channelSetting.Channel.Color,
                                          SurfaceDataVisibleInMixed = channelSetting.IsSurfaceVisibleInMixedMode,
                                          IsActive = channelSetting.IsSelected
                                      };

                    channel.ApplyClipping(channelSetting);
                    channel.ApplyMaterialProperties(channelSetting);
                    extractChannels.Add(channel);
                }

                var quality = MeshQuality.GetMappedQuality(currentSettings.Precision);

                // Runs the extraction synchronously, so the frame can be rendered right after. The
                // hide list tells the extractor which channels need new surfaces.
                var newSurfaces = MeshExtractor.RunSynchronousExtraction(
                    dataReader,
                    offlineModel,
                    channelsToHide,
                    extractChannels,
                    quality,
                    frame);

                // New surfaces are recorded for reuse in later frames and added to the model
                // geometry when they have one.
                foreach (var surface in newSurfaces)
                {
                    isoSurfaces.Add(surface);
                    var instance = surface.GeometricRepresentation;
                    if (instance != null)
                    {
                        offlineModel.RenderSettings.Geometry.addGeometryInstance(instance);
                    }
                }

                var surfaceRenderer = new SurfaceRenderer(offlineModel, extractChannels)
                                          {
                                              AreSurfacesVisible = true,
                                              IsInMixedMode = currentSettings.SelectedRenderMode == Render3dMode.Mixed
                                          };

                // Every surface with geometry gets its appearance refreshed from the current
                // channel configs, including reused ones.
                foreach (var iso in isoSurfaces.Where(s => s.GeometricRepresentation != null))
                {
                    surfaceRenderer.UpdateAll(iso);
                }

                // Signals the geometry change so the next render picks up added or removed
                // instances.
                offlineModel.RaiseModelChanges(EveModelChanges.GeometryInstances);
            }

            private static void ApplySettingsToModel(EveModel offlineModel, EveModel templateModel, EveDataReader dataReader, Render3dSettings settings, int lastTimepoint)
            {
                // Starts from all render-setting flags except data settings; the flags collected
                // below are raised in one call at the end.
                var flags = EveModelChanges.RenderSettingsAll & ~EveModelChanges.DataSettings;
                // -1 marks the first frame. Only then is volume data loaded into the model, at the
                // frame's start time point.
                if (lastTimepoint == -1)
                {
                    EveRenderer.LoadDataIntoEveModel(offlineModel, dataReader, settings.Bounds.StartT);
                    flags |= EveModelChanges.DataSettings;
                }

                // Runs whenever the time point changes, the first frame included. Example for
                // start times 0, 0, 3: frame 0 loads and clones, frame 1 does neither, and frame 2
                // clones and switches to time point 3.
                if (dataReader != null && lastTimepoint != settings.Bounds.StartT)
                {
                    templateModel.CloneRenderSettings(offlineModel, false);
                    offlineModel.RenderSettings.CurrentFrame = settings.Bounds.StartT;
                    flags |= EveModelChanges.DataSlices;
                }

                // Brightness is a percentage: 75 gives an intensity of 0.75.
                offlineModel.RenderSettings.Light.Intensity = (float)(settings.Lighting.Brightness / 100.0);
                offlineModel.RenderSettings.Light.SetDirection(
                    (float)settings.Lighting.Azimuth,
                    (float)settings.Lighting.Elongation);

                // Channel Config
                for (int i = 0; i < offlineModel.RenderSettings.Channels.Count; i++)
                {
                    // Indexed by model channel, so the frame's channel settings need at least as
                    // many entries as the model has channels.
                    var renderingSetting = settings.ChannelSettings[i];
                    var depthCodingRamp = ArivisRenderer.CalculateMipDepthcodingRamp(renderingSetting.Channel);
                    ArivisRenderer.BuildAtfForChannel(offlineModel, i, renderingSetting.TransparencyThreshold, renderingSetting.TransparencyRamp, renderingSetting.TransparencyMaximum, depthCodingRamp);
                    offlineModel.RenderSettings.Channels[i].Visible = true;
                }

                // Background
                {
                    // Fully opaque, and both background colors get the same value, which gives a
                    // uniform background.
                    var color = System.Drawing.Color.FromArgb(
                        255,
                        settings.Background.R,
                        settings.Background.G,
                        settings.Background.B);
                    offlineModel.RenderSettings.UI.BackgroundColor1 = color;
                    offlineModel.RenderSettings.UI.BackgroundColor2 = color;
                }

                // Camera
                {
                    // The projection angle is taken as a fraction of the maximum angle and clamped
                    // to [0, 1]. Half the maximum gives 0.5, and negative angles give 0.
                    offlineModel.RenderSettings.Camera.ProjectionFactor = (float)Math.Min(1.0, Math.Max(0.0, settings.Projection.ProjectionAngle / ArivisRenderer.MaxProjectionAngle));
                    // The model's current camera properties are read first and the settings are
                    // applied on top of them, so values the settings don't cover are kept.
                    var eveProperties = offlineModel.RenderSettings.Camera.getCameraProperties();
                    offlineModel.RenderSettings.Camera.setCameraProperties(settings.Camera.ToCameraProperties(eveProperties));
                }

                // Clipping
                ApplyClipping(offlineModel, settings.Clipping);

                // Scene settings
                {
                    offlineModel.RenderSettings.SceneGeometrySettings.ShowGeometry = true;
                }

                // Data Settings
                {
                    var offlineImageSize = dataReader.Image.Bounds;
                    // The offline volume size follows the reader's image bounds in X, Y and Z.
                    offlineModel.RenderSettings.DataSettings.OfflineVolumeSize = new BlockSize(offlineImageSize.SizeX, offlineImageSize.SizeY, offlineImageSize.SizeZ);
                }

                // One notification with all accumulated flags, so the model reacts once per frame.
                offlineModel.RaiseModelChanges(flags);
            }

            /// <summary>
            /// Updates the auto data mappings.
            /// </summary>
            /// <param name="dataReader">The data reader.</param>
            private static void UpdateAutoDataMappings(EveDataReader dataReader)
            {
                // For each channel that is both selected and set to auto-apply, the reader bounds
                // are narrowed to that channel and its mapping is recomputed synchronously from
                // them.
                var channelSettings = dataReader.GetChannelSettings().ToArray();
                for (int i = 0; i < channelSettings.Length; i++)
                {
                    var dataMapping = channelSettings[i];
                    if (!dataMapping.IsAutoApplyEnabled || !dataMapping.IsSelected)
                    {
                        continue;
                    }

                    var readerBounds = dataReader.CloneBounds();
                    readerBounds.StartC = i;
                    readerBounds.SizeC = 1;

                    dataMapping.SetCurrentImageAccessor(dataReader.Image.CreateAccessor(readerBounds));
                    dataMapping.ForceSynchronousAutoApply();
                }
            }

            /// <summary>
            /// Removes the existing iso surfaces from the duplicated geometry.
            /// </summary>
            /// <param name="geometry">The geometry.</param>
            private static void RemoveIsoSurfaces(Geometry geometry)
            {
                // Geometry instances are looked up by index until the lookup returns null, which
                // ends the scan.
                var toRemove = new List<int>();
                var i = 0;
                while (true)
                {
                    var instance = geometry.getGeometryInstance(i);
                    if (instance == null)
                    {
                        break;
                    }

                    if (instance.Name == "IsoSurface")
                    {
                        toRemove.Add(i);
                    }

                    i++;
                }

                // Removal goes from the highest index down, so earlier removals don't shift the
                // indices still to remove. For example, with matches at 1 and 3, index 3 goes
                // first and then 1.
                for (int j = toRemove.Count - 1; j >= 0; j--)
                {
                    geometry.removeGeometryInstance(toRemove[j]);
                }
            }

            private void RunRenderSeriesExport(CancellationToken token)
            {
                var imageDocument = this.Output;
                OfflineEveController controller = null;
                System.Windows.Forms.Control dummyControl = null;
                ISet<Surface> isoSurfaces = new HashSet<Surface>();
                EveModel templateModel = null;
                try
                {
                    // Surfaces copied from the live geometry are dropped, and the surface set
                    // starts empty, so every surface is extracted for this export.
                    RemoveIsoSurfaces(this.offlineModel.RenderSettings.Geometry);
                    // Snapshot of the cleaned offline model's render settings. It is cloned back
                    // into the offline model at each time-point change.
                    templateModel = this.offlineModel.CreateOfflineModel(false);
                    // A hidden 100 × 100 control hosts the offline controller; the output size is
                    // passed separately to each render.
                    dummyControl = new System.Windows.Forms.Control() { Width = 100, Height = 100 };
                    controller = new OfflineEveController(this.offlineModel, dummyControl);
                    controller.beginOfflineExportOperation(1024, true);

                    // The reader is taken once through the owner's Freeze call and used for every
                    // frame.
                    var dataReader = this.owner.CreateReader();

                    // Loop over all given frames
                    var progressFactor = 1.0 / this.frames.Count * 100.0;
                    IList<double> timePositions = new List<double>();
                    var timing = imageDocument.Metadata.Information.Image.Dimensions.T;
                    // Time zero for the series is the acquisition time of the reader's full image.
                    // Each frame is stored as seconds after it.
                    timing.StartTime = dataReader.Image.CreateAccessor().AcquisitionTime;

                    var renderProgress = new RenderProgress(token);

                    // -1 makes ApplySettingsToModel load the data on the first frame.
                    var lastTimepoint = -1;
                    for (var i = 0; i < this.frames.Count; i++)
                    {
                        // Cancellation is checked once per frame, before any work. During a
                        // render, RenderProgress exposes the same token.
                        token.ThrowIfCancellationRequested();
                        var currentSettings = this.frames[i];

                        // Prepare offline model with current settings
                        ApplySettingsToModel(this.offlineModel, templateModel, dataReader, currentSettings, lastTimepoint);
                        lastTimepoint = currentSettings.Bounds.StartT;
                        controller.refreshInternalSettings(1024);
                        // After new settings have been applied, the controller is refreshed and
                        // the GPU cache is reset before rendering.
                        this.offlineModel.ResetGPUCache();

                        // Set all logos
                        var logoObject = this.offlineModel.RenderSettings.UI.getUIElementById(this.owner.LogoId);
                        // The logo is looked up by the owner's id and its visibility is set from
                        // the export configuration after the settings of each frame have been
                        // applied.
                        logoObject.Visible = Render3dRendererConfiguration.IsLogoInExport;

                        // Surface extraction
                        var needsSurface = currentSettings.SelectedRenderMode == Render3dMode.Mixed
                                             || currentSettings.SelectedRenderMode == Render3dMode.Surface;
                        // Surfaces are needed only in the Mixed and Surface modes. The progress
                        // message is swapped for the extraction and restored afterwards.
                        if (needsSurface)
                        {
                            var backupMessage = this.ProgressMessage;
                            this.ProgressMessage = this.ExtractSurfaceMessage;
                            RunSurfaceExtraction(this.offlineModel, dataReader, currentSettings, isoSurfaces);
                            this.ProgressMessage = backupMessage;
                            // Progress: with 4 frames the factor is 25, so after the surface step
                            // of frame 1 the bar shows 37, and after its render it shows 50.
                            this.ProgressPercentage = (int)((i + 0.5) * progressFactor);
                        }

                        // Render
                        var bitmap = controller.runOfflineRendering(this.targetWidth, this.targetHeight, renderProgress);
                        // Frame i is written to plane i along T, which is why the output was
                        // created with one plane per frame.
                        WriteBitmapToImageDocument(imageDocument, bitmap, new ImageDimensionRange(FrameDimension, i, 1));
                        bitmap.Dispose();

                        // Write progress meta
                        var timingAccessor = GetTimingImageAccessor(dataReader, currentSettings.ChannelSettings);
                        // Uses a single-Z accessor limited to the first selected channel. The
                        // result is the frame's offset in seconds, collected and written into the
                        // T timing positions after the loop.
                        var relativeTimeSpan = timingAccessor.AcquisitionTime - timing.StartTime;
                        timePositions.Add(relativeTimeSpan.TotalSeconds);

                        // Report progress
                        this.ProgressPercentage = (int)((i + 1) * progressFactor);
                    }

                    // Store progress meta
                    timing.Positions.List.SetValues(timePositions);
                }
                finally
                {
                    // Cleanup runs whether or not the loop completed. The export operation is
                    // ended only if the controller was created.
                    if (controller != null)
                    {
                        controller.endOfflineExportOperation();
                    }

                    dummyControl?.Dispose();

                    // Both the working model and the template are deactivated; a model that was
                    // never created is skipped.
                    foreach (var model in new[] { this.offlineModel, templateModel })
                    {
                        if (model != null)
                        {
                            model.SetDataModelInactive();
                        }
                    }
                }
            }

            /// <summary>
            /// Represents communication to user interface about current progress.
            /// </summary>
            /// <seealso cref="arivis.eve.IOfflineRenderProgress" />
            /// <seealso cref="arivis.eve.ICancelationSource" />
            private class RenderProgress : IOfflineRenderProgress, ICancelationSource
            {
                /// <summary>
                /// The token
                /// </summary>
                private CancellationToken token;

                /// <summary>
                /// Gets or sets the progress information in the range from 0 (no progress) to 1 (progress complete).
                /// </summary>
                /// <value>
                /// The progress.
                /// </value>
                public float Progress { get; set; }

                /// <summary>
                /// Gets or sets a String representation of the currently performed tasks.
                /// </summary>
                /// <value>
                /// The task.
                /// </value>
                public string Task { get; set; }

                /// <summary>
                /// Gets a value indicating whether the internal task should be cancelled as soon as possible.
                /// </summary>
                /// <value>
                /// <c>true</c> if this instance is cancellation requested; otherwise, <c>false</c>.
                /// </value>
                public bool IsCancellationRequested
                {
                    get
                    {
                        // The offline renderer polls this during a frame; it mirrors the job's
                        // cancellation token.
                        return this.token.IsCancellationRequested;
                    }
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="ArivisSeriesRenderer.RenderTheSeries.RenderProgress" /> class.
                /// </summary>
                /// <param name="token">The cancellation token.</param>
                public RenderProgress(CancellationToken token)
                {
                    // The token is fixed at construction; this object carries no other state.
                    this.token = token;
                }
            }
        }

        /// <summary>
        /// Decouples the <see cref="ArivisSeriesRenderer"/> from the <see cref="ArivisRenderer"/>.
        /// </summary>
        private sealed class ArivisSeriesRendererOwner : IArivisSeriesRendererOwner
        {
            /// <summary>
            /// Forwards every owner member to the wrapped renderer, with no caching, so values are
            /// read live on each call.
            /// </summary>
            private readonly ArivisRenderer renderer;

            public ArivisSeriesRendererOwner(ArivisRenderer renderer)
            {
                this.renderer = renderer;
            }

            public int DefaultRenderWidth
            {
                // The live model's render size, used as the series target when no fixed resolution
                // is given.
                get { return this.renderer.EveRenderer.Model.RenderSettings.RenderWidth; }
            }

            public int DefaultRenderHeight
            {
                get { return this.renderer.EveRenderer.Model.RenderSettings.RenderHeight; }
            }

            public arivis.eve.model.EveModel CreateOfflineModel()
            {
                // Each call returns a new offline copy of the live model.
                return this.renderer.EveRenderer.Model.CreateOfflineModel(false);
            }

            public EveDataReader CreateReader()
            {
                // The reader is obtained through Freeze and passed to the offline render.
                return this.renderer.Reader.Freeze();
            }

            public ImageDocument Image
            {
                get { return this.renderer.Image; }
            }

            public Bitmap GetFullScreenshot()
            {
                // Captures the live view through the controller, at its full size.
                return this.renderer.EveRenderer.Controller.getFullScreenshot();
            }

            public int LogoId
            {
                // Id of the branding UI element, used to find the logo in the offline model.
                get { return this.renderer.BrandingImageId; }
            }

            public bool IsLogoVisible
            {
                get { return this.renderer.IsLogoVisible; }
                // Writes straight through to the renderer. CreateSceneSnapshot uses it to switch
                // the live logo for a capture and restore it afterwards.
                set { this.renderer.IsLogoVisible = value; }
            }
        }
    }
}
