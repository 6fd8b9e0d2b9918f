/*
 * Connects one Image3dViewModel to one ArivisRenderer for the time between Create and Dispose.
 * Create sets the renderer up from the view model and subscribes to it. The two Follow overloads
 * attach handlers to the settings tree and to the measurement collection, and keep an undo action
 * for each subscription so that a replaced object can be let go. View-model changes go into
 * renderer setters or Apply calls. Renderer events come back through WriteBack, whose
 * isWritingBack flag makes the view-model handlers ignore the changes that those writes raise.
 * Every member except Dispose reads the renderer, so Create must run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// What the host's 3D viewer reaches: it creates the renderer on the viewer's window, passes
    /// the view model's changes on to it, and writes the renderer's own changes (channels it had
    /// to turn off, clip positions, camera, the measurement tool) back to the view model.
    /// </summary>
    [PlugIn(typeof(I3DxlView), typeof(ArivisRendererFacade))]
    public sealed class ArivisRendererFacade : I3DxlView
    {
        /// <summary>
        /// Holds one unsubscribe action for each subscription made by Follow(Render3dSettings).
        /// They are run and cleared each time the followed settings change, so the handlers on a
        /// replaced settings object are detached.
        /// </summary>
        private readonly List<Action> stops = new List<Action>();

        /// <summary>
        /// Null before Create and after Dispose. Dispose tests this field to return early when it
        /// is called twice or before Create.
        /// </summary>
        private ArivisRenderer renderer;

        private Image3dViewModel viewModel;

        /// <summary>
        /// The settings now being followed. The channel, clip, projection and configuration
        /// handlers read this field instead of their sender, so it must be the object Follow last
        /// received.
        /// </summary>
        private Render3dSettings settings;

        private Render3dMeasurableCollection measurements;

        /// <summary>
        /// True only while WriteBack runs its action. The handlers that check it drop the property
        /// changes raised by the write-back itself, so a value taken from the renderer is not sent
        /// back into it.
        /// </summary>
        private bool isWritingBack;

        /// <summary>
        /// These four commands read the renderer directly, so they are valid only between Create
        /// and Dispose.
        /// </summary>
        public ICommand CreateSeriesCommand => this.renderer.SeriesRenderer.CreateSeriesCommand;

        public ICommand StartNewSnapshotCommand => this.renderer.SeriesRenderer.StartNewSnapshotCommand;

        public ICommand StartPreviewCommand => this.renderer.SeriesPreview.StartPreviewCommand;

        public ICommand StopPreviewCommand => this.renderer.SeriesPreview.StopPreviewCommand;

        public void Create(IntPtr parentWindow, Image3dViewModel viewModel, bool useDirectX, System.Drawing.Size? maxRenderResolution, bool followAcquisition)
        {
            this.renderer = new ArivisRenderer(new HandleRef(this, parentWindow), useDirectX, maxRenderResolution, followAcquisition);
            this.viewModel = viewModel;

            // The image is loaded before the view model is applied: the engine has the image's
            // channels only once it is loaded, and a load leaves every channel hidden until the
            // channel settings are applied. The reader is built with the view model's bounds and
            // scaling. A channel that the renderer turns off on the first apply reaches the view
            // model; its clip planes and camera are written back only after that apply, so that
            // the view model's own values are not overwritten by the engine's before they reach it.
            this.renderer.Bounds = viewModel.ImageAccessorBounds;
            this.renderer.Scaling = viewModel.Scaling;
            this.renderer.Image = viewModel.Data as ImageDocument;
            this.renderer.EndInit();
            // Follow must come before Apply. OnChannelVisibilityChanged, which can fire during
            // Apply, writes through this.settings, which only Follow sets. The channel change it
            // causes reaches the renderer through the handlers that Follow attaches.
            this.Follow(viewModel.RenderSettings);
            this.Follow(viewModel.Measurements);
            this.renderer.ChannelVisibilityChanged += this.OnChannelVisibilityChanged;
            this.renderer.MeasurementToolChanged += this.OnMeasurementToolChanged;
            this.renderer.Apply(viewModel);
            this.renderer.ClipPlaneChanged += this.OnClipPlaneChanged;
            this.renderer.RenderPropertyChanged += this.OnRenderPropertyChanged;
            // The view model is watched last, so property changes raised while the renderer is
            // being set up are not passed on.
            viewModel.PropertyChanged += this.OnViewModelChanged;
        }

        public void Rotate(ImageDimension axis, double angle)
        {
            this.renderer.Rotate(axis, angle);
        }

        public void Dispose()
        {
            if (this.renderer == null)
            {
                return;
            }

            // The view model is unhooked first so that later notifications do not reach a renderer
            // that is about to be disposed. The casts on null pick the Follow overload, and each
            // call detaches every settings or measurement handler.
            this.viewModel.PropertyChanged -= this.OnViewModelChanged;
            this.Follow((Render3dSettings)null);
            this.Follow((Render3dMeasurableCollection)null);
            this.renderer.Dispose();
            this.renderer = null;
        }

        /// <summary>
        /// Listens to the settings, their channels, clip planes, projection and renderer
        /// configuration, after it stops listening to those it followed before.
        /// </summary>
        private void Follow(Render3dSettings newSettings)
        {
            // Detaching first means that a call with the same settings object, as
            // OnChannelsChanged and the default case of OnSettingsChanged make, subscribes again
            // without doubling any handler.
            foreach (var stop in this.stops)
            {
                stop();
            }

            this.stops.Clear();
            this.settings = newSettings;
            if (newSettings == null)
            {
                return;
            }

            this.Listen(newSettings, this.OnSettingsChanged);
            this.Listen(newSettings.Projection, this.OnProjectionChanged);
            this.Listen(newSettings.RendererConfiguration, this.OnConfigurationChanged);
            foreach (var clipping in newSettings.Clipping)
            {
                this.Listen(clipping, this.OnClippingChanged);
            }

            // Only the channels present now get handlers. Channels added later are picked up by
            // OnChannelsChanged, which calls Follow again.
            foreach (var channel in newSettings.ChannelSettings)
            {
                this.Listen(channel, this.OnChannelChanged);
            }

            // The collection is held in a local variable so that the stop action detaches from
            // this collection even if the settings later hold a different one.
            var channels = newSettings.ChannelSettings;
            channels.CollectionChanged += this.OnChannelsChanged;
            this.stops.Add(() => channels.CollectionChanged -= this.OnChannelsChanged);
        }

        private void Listen(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            source.PropertyChanged += handler;
            // The lambda captures this source and this handler, so the stop undoes exactly this
            // subscription.
            this.stops.Add(() => source.PropertyChanged -= handler);
        }

        /// <summary>
        /// The measurement collection is tracked apart from the stops list, so replacing the render
        /// settings does not detach it.
        /// </summary>
        private void Follow(Render3dMeasurableCollection newMeasurements)
        {
            if (this.measurements != null)
            {
                ((INotifyPropertyChanged)this.measurements).PropertyChanged -= this.OnMeasurementsChanged;
            }

            this.measurements = newMeasurements;
            if (newMeasurements != null)
            {
                ((INotifyPropertyChanged)newMeasurements).PropertyChanged += this.OnMeasurementsChanged;
            }
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Skipped during WriteBack, because OnMeasurementToolChanged sets OperationMode on the
            // view model with a value that came from the renderer.
            if (this.isWritingBack)
            {
                return;
            }

            // Properties not named here are not passed to the renderer.
            switch (e.PropertyName)
            {
                case nameof(Image3dViewModel.Data):
                    this.renderer.Image = this.viewModel.Data as ImageDocument;
                    break;
                case nameof(Image3dViewModel.ImageAccessorBounds):
                    this.renderer.Bounds = this.viewModel.ImageAccessorBounds;

                    // A running acquisition grows the bounds; its newest frame is loaded.
                    if (this.renderer.FollowAcquisition)
                    {
                        this.renderer.RequestReloadData();
                    }

                    break;
                case nameof(Image3dViewModel.Scaling):
                    this.renderer.Scaling = this.viewModel.Scaling;
                    break;
                case nameof(Image3dViewModel.OperationMode):
                    this.renderer.MouseMode = this.viewModel.OperationMode;
                    break;
                // A new measurement collection is followed for its property changes, given to the
                // renderer, and then applied with a null property name rather than the name of one
                // property.
                case nameof(Image3dViewModel.Measurements):
                    this.Follow(this.viewModel.Measurements);
                    this.renderer.Measurements = this.viewModel.Measurements;
                    this.renderer.Apply(this.viewModel.Measurements, null);
                    break;
                case nameof(Image3dViewModel.RenderSettings):
                    // Follow runs before Apply so that the handlers, and any channel the renderer
                    // turns off during Apply, work on the new settings object.
                    this.Follow(this.viewModel.RenderSettings);
                    this.renderer.Apply(this.viewModel.RenderSettings);
                    break;
            }
        }

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.isWritingBack)
            {
                return;
            }

            var s = this.settings;
            switch (e.PropertyName)
            {
                case nameof(Render3dSettings.Bounds):
                    this.renderer.Bounds = s.Bounds;
                    break;
                case nameof(Render3dSettings.MeasurementTool):
                    this.renderer.MeasurementTool = s.MeasurementTool;
                    break;
                case nameof(Render3dSettings.SelectedRenderMode):
                    this.renderer.RenderMode = s.SelectedRenderMode;
                    break;
                case nameof(Render3dSettings.Precision):
                    this.renderer.Precision = s.Precision;
                    break;
                case nameof(Render3dSettings.Camera):
                    this.renderer.Camera = s.Camera;
                    break;
                case nameof(Render3dSettings.AxisStyle):
                    this.renderer.AxisStyle = s.AxisStyle;
                    break;
                case nameof(Render3dSettings.IsDepthCodingEnabled):
                    this.renderer.IsDepthCodingEnabled = s.IsDepthCodingEnabled;
                    break;
                case nameof(Render3dSettings.DepthCodingScaleBar):
                    this.renderer.DepthCodingScaleBar = s.DepthCodingScaleBar;
                    break;
                case nameof(Render3dSettings.Background):
                    this.renderer.Background = s.Background;
                    break;
                case nameof(Render3dSettings.BackgroundDistance):
                    // The renderer receives the view model's background distance divided by 100.
                    this.renderer.BackgroundDistance = s.BackgroundDistance / 100;
                    break;
                case nameof(Render3dSettings.Lighting):
                    this.renderer.Lighting = s.Lighting;
                    break;
                case nameof(Render3dSettings.IsShadowVisible):
                    this.renderer.IsShadowVisible = s.IsShadowVisible;
                    break;
                case nameof(Render3dSettings.IsAutoRotate):
                    this.renderer.IsAutoRotate = s.IsAutoRotate;
                    break;
                case nameof(Render3dSettings.SurfaceRoughness):
                    this.renderer.SurfaceRoughness = s.SurfaceRoughness;
                    break;
                default:
                    // Channels, clip planes, projection or configuration replaced, or all changed.
                    this.Follow(s);
                    this.renderer.Apply(s);
                    break;
            }
        }

        /// <summary>
        /// Any add, remove, move or replace of channels follows the settings again, so new channels
        /// get handlers and removed ones lose theirs. Then all channels are applied again, and the
        /// clipping is set again together with the channel list it depends on.
        /// </summary>
        private void OnChannelsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Follow(this.settings);
            this.renderer.Apply(this.settings.ChannelSettings);
            this.renderer.SetClipping(this.settings.Clipping, this.settings.ChannelSettings);
        }

        private void OnChannelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!this.isWritingBack)
            {
                var channel = (Render3dChannelSetting)sender;
                // The renderer addresses a channel by its position in the view model's list, and
                // that position is looked up at each change rather than stored.
                var index = this.settings.ChannelSettings.IndexOf(channel);
                this.renderer.Apply(index, channel, e.PropertyName, InteropExtensions.GetChannelPropertyName(e));
            }
        }

        private void OnClippingChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!this.isWritingBack)
            {
                this.renderer.SetClipping((Render3dClipping)sender, this.settings.ChannelSettings);
            }
        }

        /// <summary>
        /// Like the two handlers after it, this one does not check isWritingBack. None of the
        /// write-backs here touch the projection, the configuration or the measurements.
        /// </summary>
        private void OnProjectionChanged(object sender, PropertyChangedEventArgs e)
        {
            this.renderer.SetProjection(this.settings.Projection);
        }

        private void OnConfigurationChanged(object sender, PropertyChangedEventArgs e)
        {
            this.renderer.Apply(this.settings.RendererConfiguration, e.PropertyName);
        }

        private void OnMeasurementsChanged(object sender, PropertyChangedEventArgs e)
        {
            this.renderer.Apply(this.measurements, e.PropertyName);
        }

        /// <summary>
        /// This handler does not go through WriteBack, so the IsSelected change reaches the
        /// renderer through OnChannelChanged.
        /// </summary>
        private void OnChannelVisibilityChanged(object sender, ChannelVisibilityChangedEventArgs e)
        {
            // The renderer turned the channel off; the view model's channel follows, and tells the
            // renderer so that the channel counts as off there too.
            this.settings.ChannelSettings[e.ChannelIndex].IsSelected = false;
        }

        /// <summary>
        /// The event carries no plane, so the position of every clip plane is read back, not only
        /// the one that moved.
        /// </summary>
        private void OnClipPlaneChanged(object sender, EventArgs e)
        {
            this.WriteBack(() =>
            {
                foreach (var clipping in this.settings.Clipping)
                {
                    clipping.Position = this.renderer.GetClippingPosition(clipping.Plane);
                }
            });
        }

        private void OnRenderPropertyChanged(object sender, EventArgs e)
        {
            // Any render property change writes back only the camera.
            this.WriteBack(() => this.settings.Camera = this.renderer.Camera);
        }

        /// <summary>
        /// The tool and the mouse mode are written in one WriteBack, so neither change is sent back
        /// to the renderer.
        /// </summary>
        private void OnMeasurementToolChanged(object sender, EventArgs e)
        {
            this.WriteBack(() =>
            {
                this.settings.MeasurementTool = this.renderer.MeasurementTool;
                this.viewModel.OperationMode = this.renderer.MouseMode;
            });
        }

        /// <summary>
        /// Writes the renderer's values to the view model without passing them back to it.
        /// </summary>
        private void WriteBack(Action write)
        {
            // A nested write-back is dropped rather than run. None runs before Follow has set the
            // settings, or after Dispose has cleared them.
            if (this.isWritingBack || this.settings == null)
            {
                return;
            }

            this.isWritingBack = true;
            try
            {
                write();
            }
            finally
            {
                // The finally clears the flag even if a write throws. Without it, every later
                // view-model change would be ignored.
                this.isWritingBack = false;
            }
        }
    }
}
