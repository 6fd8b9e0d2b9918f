/*
 * Delays creating a SurfaceRenderer through the supplied factory until surfaces are first made
 * visible. Until then the settable properties are kept in fields and their getters answer from
 * those fields. The update and recalculate calls do nothing, and the abort call returns a
 * completed task. The private Renderer property is the only place that creates the renderer. It
 * copies over only the values that were actually set, so the new renderer keeps its own defaults
 * for the rest.
 */
using System;
using System.Threading.Tasks;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Creates the surface renderer once, when surfaces are first to be shown. Until then it keeps
    /// the values set on it, hands them to the new renderer, and has no surfaces to update,
    /// extract or abort. Disposing it before then creates nothing.
    /// </summary>
    internal sealed class LazySurfaceRenderer : ISurfaceRenderer
    {
        /// <summary>
        /// Called from Renderer when the renderer is first needed.
        /// </summary>
        private readonly Func<SurfaceRenderer> create;

        private SurfaceRenderer renderer;

        private bool areSurfacesVisible;

        /// <summary>
        /// Precision and mixed mode are nullable so that a value never set is not copied to the new
        /// renderer. Meanwhile their getters report false or 0.
        /// </summary>
        private bool? isInMixedMode;

        private int? precision;

        /// <summary>
        /// Kept apart from reader because null is a valid value to set. It records that a reader,
        /// even a null one, was given.
        /// </summary>
        private bool isReaderSet;

        private EveDataReader reader;

        private bool isDisposed;

        public LazySurfaceRenderer(Func<SurfaceRenderer> create)
        {
            this.create = create;
        }

        public bool AreSurfacesVisible
        {
            get
            {
                return this.renderer != null ? this.renderer.AreSurfacesVisible : this.areSurfacesVisible;
            }

            set
            {
                this.areSurfacesVisible = value;
                // Setting true creates the renderer, while setting false before creation only
                // records the value, so hiding surfaces never forces creation. Renderer does not
                // copy this value, because the assignment that follows sets it.
                if (this.renderer != null || value)
                {
                    this.Renderer.AreSurfacesVisible = value;
                }
            }
        }

        public bool IsInMixedMode
        {
            get
            {
                return this.renderer != null ? this.renderer.IsInMixedMode : this.isInMixedMode.GetValueOrDefault();
            }

            set
            {
                this.isInMixedMode = value;
                if (this.renderer != null)
                {
                    this.renderer.IsInMixedMode = value;
                }
            }
        }

        public bool IsDisposed
        {
            get { return this.renderer != null ? this.renderer.IsDisposed : this.isDisposed; }
        }

        public int Precision
        {
            get
            {
                return this.renderer != null ? this.renderer.Precision : this.precision.GetValueOrDefault();
            }

            set
            {
                this.precision = value;
                if (this.renderer != null)
                {
                    this.renderer.Precision = value;
                }
            }
        }

        public EveDataReader Reader
        {
            get
            {
                return this.renderer != null ? this.renderer.Reader : this.reader;
            }

            set
            {
                this.isReaderSet = true;
                this.reader = value;
                if (this.renderer != null)
                {
                    this.renderer.Reader = value;
                }
            }
        }

        private SurfaceRenderer Renderer
        {
            get
            {
                if (this.renderer == null)
                {
                    // The field is assigned only after the copies succeed. If create or a setter
                    // throws, renderer stays null and the next access calls create again.
                    var created = this.create();
                    if (this.precision.HasValue)
                    {
                        created.Precision = this.precision.Value;
                    }

                    if (this.isReaderSet)
                    {
                        created.Reader = this.reader;
                    }

                    if (this.isInMixedMode.HasValue)
                    {
                        created.IsInMixedMode = this.isInMixedMode.Value;
                    }

                    this.renderer = created;
                }

                return this.renderer;
            }
        }

        public Task AbortSurfaceExtraction()
        {
            // Task.FromResult(0) gives an already completed task when nothing has been created to
            // abort.
            return this.renderer != null ? this.renderer.AbortSurfaceExtraction() : Task.FromResult(0);
        }

        public void RecalculateAllSurfaces()
        {
            this.renderer?.RecalculateAllSurfaces();
        }

        public void RecalculateSurface(int channel)
        {
            this.renderer?.RecalculateSurface(channel);
        }

        public void ResumeSurfaceExtraction()
        {
            this.renderer?.ResumeSurfaceExtraction();
        }

        public void UpdateClipping()
        {
            this.renderer?.UpdateClipping();
        }

        public void UpdateColors()
        {
            this.renderer?.UpdateColors();
        }

        public void UpdateMaterialProperties()
        {
            this.renderer?.UpdateMaterialProperties();
        }

        public void UpdateVisibilities()
        {
            this.renderer?.UpdateVisibilities();
        }

        public void UpdateSurfaces(bool appendJob)
        {
            this.renderer?.UpdateSurfaces(appendJob);
        }

        public void Dispose()
        {
            // The flag is set even when no renderer was made, so IsDisposed then reports true.
            // Once a renderer exists, IsDisposed reports that renderer's own state.
            this.isDisposed = true;
            this.renderer?.Dispose();
        }
    }
}
