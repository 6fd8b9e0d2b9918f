/*
 * Keeps the iso-surfaces in the rendered model in step with the channel settings, the current
 * frame and the visibility and precision flags. Extraction requests are merged through a pending
 * flag and run later at background dispatcher priority. RunSurfaceExtractionNow first waits for or
 * cancels running tasks, then starts MeshExtractor for each active channel that lacks a clean
 * surface for the frame. Finished surfaces come back through OnExtractionCompleted, which replaces
 * dirty versions and applies channel styling. Most members check the dispatcher thread, and
 * surfaceSync guards the surface set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using arivis.eve;
using arivis.eve.model;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal sealed class SurfaceRenderer : DispatcherObject, ISurfaceRenderer, IDisposable
    {
        readonly List<Channel> channelSettings;
        readonly EveModel model;

        /// <summary>
        /// Set while a run is queued or waiting on earlier tasks; abort clears it, so a waiting run
        /// can tell that it was superseded.
        /// </summary>
        bool isSurfaceExtractionPending;

        bool areSurfacesVisible;
        bool isInMixedMode;

        readonly ISet<Surface> isoSurfaces = new HashSet<Surface>();
        readonly object surfaceSync = new object();
        /// <summary>
        /// Holds the extraction tasks that were started and have not finished; tasks are added and
        /// removed on the dispatcher thread.
        /// </summary>
        readonly List<Task> meshingTasks = new List<Task>();
        /// <summary>
        /// Replaced after every cancellation, so new extractions get a fresh token.
        /// </summary>
        CancellationTokenSource meshingCts = new CancellationTokenSource();

        int precision;

        public SurfaceRenderer(EveModel targetModel, List<Channel> channelSettings)
        {
            model = targetModel;
            // The list is kept as a reference, so later changes by the caller are seen by every
            // update.
            this.channelSettings = channelSettings;
        }

        public bool AreSurfacesVisible
        {
            get { return areSurfacesVisible; }

            set
            {
                areSurfacesVisible = value;
                // Every toggle re-applies visibility and then either requests or aborts
                // extraction.
                UpdateSurfaces(false);
            }
        }

        public bool IsInMixedMode
        {
            get { return isInMixedMode; }

            set
            {
                isInMixedMode = value;
                UpdateSurfaces(false);
            }
        }

        public bool IsDisposed { get; private set; }

        public int Precision
        {
            get { return precision; }

            set
            {
                if (value != precision)
                {
                    precision = value;
                    // A new precision changes the sampling grid, so every surface is recalculated.
                    RecalculateAllSurfaces();
                }
            }
        }

        public EveDataReader Reader { get; set; }

        IEnumerable<Surface> SurfacesWithGeometry
        {
            get
            {
                lock (surfaceSync)
                {
                    return isoSurfaces.Where(surface => surface != null && surface.GeometricRepresentation != null);
                }
            }
        }

        public Task AbortSurfaceExtraction()
        {
            VerifyAccess();

            isSurfaceExtractionPending = false;

            CancelMeshing();

            // The returned task ends once every running extraction has ended.
            return Task.WhenAll(meshingTasks);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void RecalculateAllSurfaces()
        {
            // A channel of -1 selects every surface.
            RecalculateSurface(-1);
        }

        public void RecalculateSurface(int channel)
        {
            // While surfaces are visible, the old ones stay on screen marked dirty until their
            // replacements arrive; otherwise they are deleted at once.
            ClearSurfaces(channel, areSurfacesVisible);
            
            if (areSurfacesVisible)
            {
                RequestRunSurfaceExtraction(false);
            }
        }

        public void ResumeSurfaceExtraction()
        {
            VerifyAccess();

            if (AreSurfacesVisible)
            {
                RequestRunSurfaceExtraction(false);
            }
        }

        public void UpdateClipping()
        {
            foreach (var surface in SurfacesWithGeometry)
            {
                UpdateClipping(surface);
            }
        }

        public void UpdateColors()
        {
            foreach (var surface in SurfacesWithGeometry)
            {
                UpdateColor(surface);
            }
        }

        public void UpdateMaterialProperties()
        {
            foreach (var surface in SurfacesWithGeometry)
            {
                UpdateMaterialProperties(surface);
            }
        }

        public void UpdateSurfaces(bool appendJob)
        {
            UpdateVisibilities();

            if (areSurfacesVisible)
            {
                RequestRunSurfaceExtraction(appendJob);
            }

            else
            {
                AbortSurfaceExtraction();
            }
        }

        public void UpdateVisibilities()
        {
            VerifyAccess();

            lock (surfaceSync)
            {
                {
                    // Surfaces whose channel is no longer in the settings are deleted outright.
                    var surfacesToDelete = isoSurfaces.Where(s => s.Channel >= channelSettings.Count);
                    ClearSurfaces(surfacesToDelete, false);
                }

                foreach (var surface in isoSurfaces)
                {
                        UpdateVisibility(surface);
                }
            }

            model.RaiseModelChanges(EveModelChanges.GeometryInstance, null);
        }

        internal void UpdateAll(Surface newSurface)
        {
            if (newSurface.GeometricRepresentation == null)
            {
                throw new ArgumentException("Must have a geometric representation.", "newSurface");
            }

            UpdateClipping(newSurface);
            UpdateColor(newSurface);
            UpdateMaterialProperties(newSurface);
            UpdateVisibility(newSurface);
        }

        void CancelMeshing()
        {
            VerifyAccess();

            if (meshingTasks.Count == 0) return;

            meshingCts.Cancel();

            // The old source is disposed only after every task holding its token has ended.
            Task.WhenAll(meshingTasks).ContinueWith((t, state) =>
            {
                ((IDisposable) state).Dispose();
            }, meshingCts);

            meshingCts = new CancellationTokenSource();
        }

        void ClearSurfaces(IEnumerable<Surface> surfacesToClear, bool markDirty)
        {
            if (markDirty)
            {
                foreach (var surface in surfacesToClear)
                {
                    surface.IsDirty = true;
                }
            }

            else
            {
                // ToArray takes a snapshot of the lazy query first, because Delete removes items
                // from the set being filtered.
                foreach (var dirtySurface in surfacesToClear.ToArray())
                {
                    Delete(dirtySurface);
                }

                model.RaiseModelChanges(EveModelChanges.GeometryInstance, null);
            }
        }

        void Delete(Surface s)
        {
            var geometry = s.GeometricRepresentation;

            if (geometry != null)
            {
                model.RenderSettings.Geometry.removeGeometryInstance(geometry);
            }

            lock (surfaceSync)
            {
                isoSurfaces.Remove(s);
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Thread.MemoryBarrier();
                meshingCts.Cancel();

                if (meshingTasks.Count > 0)
                {
                    try
                    {
                        // Blocks until the extractions end; the AggregateException raised for
                        // canceled or faulted tasks is ignored.
                        Task.WaitAll(meshingTasks.ToArray());
                    }

                    catch (AggregateException)
                    {
                    }
                }

                meshingCts.Dispose();
                IsDisposed = true;
            }
        }

        void RequestRunSurfaceExtraction(bool appendJob)
        {
            VerifyAccess();

            // Repeated requests are merged into one queued run.
            if (isSurfaceExtractionPending) return;

            isSurfaceExtractionPending = true;
            // Background priority lets pending dispatcher work run before extraction starts.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<bool>(RunSurfaceExtractionNow), appendJob);
        }

        async void RunSurfaceExtractionNow(bool appendJob)
        {
            VerifyAccess();

            if (!isSurfaceExtractionPending) return; // in the meantime something else was done already?

            if (IsDisposed) return;

            // With nothing running, extraction proceeds straight away.
            if (meshingTasks.Count == 0)
            {
                isSurfaceExtractionPending = false;
            }

            else
            {
                // With appendJob, the running extractions are left to finish instead of being
                // canceled.
                if (!appendJob) CancelMeshing();

                bool aborted = false;
                try
                {
                    await Task.WhenAll(meshingTasks);
                }

                catch (OperationCanceledException)
                {
                }

                finally
                {
                    // AbortSurfaceExtraction clears the flag while this waits.
                    aborted = !isSurfaceExtractionPending;
                    isSurfaceExtractionPending = false;
                }

                // A run that was aborted while it waited does not start new work.
                if (IsDisposed || aborted) return;
            }

            var qualitySettings = MeshQuality.GetMappedQuality(Precision);

            if (Reader == null) return;

            // which channels have no surface yet? those will get extracted
            var channelsToExtract = new List<int>();
            var frame = model.RenderSettings.CurrentFrame;
            // Channels beyond either the settings or the reader are skipped.
            int numChannels = Math.Min(channelSettings.Count, Reader.GetChannelCount());

            for (int c = 0; c < numChannels; ++c)
            {
                lock (surfaceSync)
                {
                    // A channel is extracted when it is active and has no clean surface for this
                    // frame; dirty surfaces count as missing.
                    if (channelSettings[c].IsActive
                        && !isoSurfaces.Any(surface => surface.Channel == c && surface.Frame == frame && !surface.IsDirty))
                    {
                        channelsToExtract.Add(c);
                    }
                }
            }
            if (channelsToExtract.Count == 0) return; // no surface here

            var task = MeshExtractor.RunMeshExtractions(Reader.Freeze(), model, channelsToExtract, channelSettings,
                                                        OnExtractionCompleted, qualitySettings, frame, meshingCts.Token, appendJob);

            // The task is tracked so that later runs, aborts and Dispose can wait on it.
            meshingTasks.Add(task);

            try
            {
                await task;
            }

            catch (OperationCanceledException)
            {
                // ignore!
            }

            // After the await, execution resumes on the dispatcher thread, which this check
            // asserts before the list is changed.
            VerifyAccess();
            meshingTasks.Remove(task);
        }

        private void UpdateClipping(Surface surface)
        {
            int c = surface.Channel;
            // Stale channel indices are skipped; UpdateVisibilities deletes such surfaces.
            if (c >= channelSettings.Count) return;

            Channel channel = channelSettings[c];
            surface.GeometricRepresentation.ClipState = new arivis.eve.GeometryClipState
            {
                ClipOnPlane1 = channel.ClipSurfaceOnPlane1,
                ClipOnPlane2 = channel.ClipSurfaceOnPlane2,
                ClipOnPlane3 = channel.ClipSurfaceOnPlane3,
            };
        }

        private void UpdateColor(Surface surface)
        {
            int c = surface.Channel;
            if (c >= channelSettings.Count) return;

            Channel channel = channelSettings[c];
            surface.GeometricRepresentation.SurfaceColor = (SharpDX.Color3)channel.Color.ToVector3();
        }

        private void UpdateMaterialProperties(Surface surface)
        {
            int c = surface.Channel;
            if (c >= channelSettings.Count) return;

            Channel channel = channelSettings[c];
            var geometry = surface.GeometricRepresentation;
            geometry.AmbientStrength = channel.AmbientFactor;
            geometry.SpecularStrength = channel.SpecularFactor;
            geometry.Shininess = channel.Shininess;
        }

        private void UpdateVisibility(Surface surface)
        {
            if (surface.Channel >= channelSettings.Count)
            {
                surface.Visible = false;
                return;
            }

            if (surface.Frame == model.RenderSettings.CurrentFrame && AreSurfacesVisible)
            {
                var channel = channelSettings[surface.Channel];
                // In mixed mode, an active channel shows its surface only if
                // SurfaceDataVisibleInMixed is set; an active channel with mixed mode on and that
                // flag off is hidden.
                surface.Visible = channel.IsActive && (!isInMixedMode || channel.SurfaceDataVisibleInMixed);
            }

            else
            {
                surface.Visible = false;
            }
        }

        void ClearSurfaces(int channel, bool markDirty)
        {
            VerifyAccess();

            lock (surfaceSync)
            {
                // This is a lazy query over the live set; the overload it calls takes a snapshot
                // before deleting.
                var surfacesToClear = channel != -1 ? isoSurfaces.Where(s => s.Channel == channel) : isoSurfaces;
                ClearSurfaces(surfacesToClear, markDirty);
            }
        }

        void OnExtractionCompleted(Surface newSurface, bool forceAdd)
        {
            VerifyAccess();

            if (newSurface != null)
            {
                lock (surfaceSync)
                {
                    // A result that arrives while a newer run is pending is dropped unless
                    // forceAdd is set.
                    if (!isSurfaceExtractionPending || forceAdd)
                    {
                        // delete old versions of the surface
                        var oldSurfaces = isoSurfaces.Where(s => s.Channel == newSurface.Channel && s.IsDirty).ToArray();
                        foreach (var surface in oldSurfaces)
                        {
                            Delete(surface);
                        }

                        // show the new one
                        GeometryInstance geometry = newSurface.GeometricRepresentation;
                        if (geometry != null)
                        {
                            model.RenderSettings.Geometry.addGeometryInstance(geometry);
                            UpdateAll(newSurface);
                        }

                        // A surface without geometry is still recorded, so its channel is not
                        // extracted again for this frame.
                        isoSurfaces.Add(newSurface);
                    }
                }
            }

            model.RaiseModelChanges(EveModelChanges.GeometryInstance, null);
            // Visibility is re-applied to every surface, including the new one, against the
            // current frame and flags.
            UpdateVisibilities();
        }
    }
}
