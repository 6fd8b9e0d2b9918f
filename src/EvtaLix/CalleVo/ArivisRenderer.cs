/*
 * Connects the host's 3D view settings to an Eve rendering engine instance and drives that
 * engine's model. Property setters and the Apply overloads turn render mode, camera, lighting,
 * projection, clipping and per-channel settings into values on the model's RenderSettings, then
 * call RaiseModelChanges with matching change flags so the engine picks them up. Per-channel state
 * lives in the channels list, which is found by channel id and shared by reference with the lazily
 * created surface renderer. Data reloads are batched: RequestReloadData posts a single
 * ReloadDataNow to the dispatcher. Loading progress from the model becomes application progress
 * jobs guarded by jobLock, and Dispose shuts down in stages, each with a bounded wait.
 */
namespace Zenlelio.Micro.EvtaLix.CalleVo
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Threading.Tasks;
  using System.Windows.Media;
  using System.Windows.Threading;
  using ArivisViewer.Controller;
  using SharpDX;
  using Zenlelio.Micro.EvtaLix.Properties;
  using Zenlelio.Micro.Diagnostics;
  using Zenlelio.Micro.Imaging;
  using Zenlelio.Micro.Imaging.View;
  using Zenlelio.Micro.Imaging3D.ViewModels;
  using Zenlelio.Micro.Interfaces;
  using Zenlelio.Micro.Processing.GUI.Interactor;
  using Zenlelio.Micro.Reflection;
  using Zenlelio.Micro.Utilities;
  using arivis.eve;
  using arivis.eve.model;
  using arivis.eve.support;
  using Color = System.Windows.Media.Color;

  /// <summary>
  /// As a DispatcherObject, each instance belongs to the thread that created it; the many
  /// VerifyAccess calls throw when a member is used from any other thread.
  /// </summary>
  internal sealed class ArivisRenderer : DispatcherObject, IDisposable
  {
    /// <summary>
    /// At most this many channels may be visible as volume data at once.
    /// UpdateVolumeDataVisibilities and UpdateVolumeDataVisibility hide the extra channels and
    /// report each hidden one through ChannelVisibilityChanged.
    /// </summary>
    public const int MaxNumberOfVolumeChannels = 8;

    /// <summary>
    /// Degrees that map to a camera ProjectionFactor of 1. SetProjection divides by this value and
    /// ProjectionAngle multiplies by it, so 40 degrees is stored as 0.5 and read back as 40.
    /// </summary>
    internal const float MaxProjectionAngle = 80;

    /// <summary>
    /// Written once to RenderSettings.MaxRayCountWithoutScissoring at the end of Init.
    /// </summary>
    private const int MaxRayCountWithoutScissoring = 70000;

    private static readonly ILog2 Log = Log4NetWrapper.GetLogger(typeof(ArivisRenderer));

    /// <summary>
    /// Used to send AROS specific function calls
    /// </summary>
    private readonly EveRenderer helper;

    /// <summary>
    /// This is the object which will retrieve its data directly from the helper
    /// </summary>
    private readonly ISeriesRenderer seriesRenderer;

    /// <summary>
    /// Built by MakeSeriesPreview. Its start and stop events bracket interactive operations on the
    /// model, and AbortAsync and Dispose stop it before any other shutdown step.
    /// </summary>
    private readonly ISeriesPreview seriesPreview;

    /// <summary>
    /// This is the object which will retrieve its data directly from the helper.
    /// </summary>
    private readonly ISurfaceRenderer surfaceRenderer;

    /// <summary>
    /// One entry per channel setting, found by channel id. Apply(IList) refills the list so that
    /// index i matches model channel i. SetClipping, UpdateVolumeDataVisibilities and
    /// UpdateDepthCodingState index it by position. The same list object is passed to the
    /// SurfaceRenderer, so later changes are visible there.
    /// </summary>
    private readonly List<Channel> channels = new List<Channel>();

    /// <summary>
    /// Guards the two progress job fields and every Add and Remove call on ApplicationJobManager
    /// for them, because progress events and Dispose can touch the jobs at the same time.
    /// </summary>
    private readonly object jobLock = new object();

    private Render3dAxisStyle axisStyle;

    private SubsetBounds bounds;

    private CreateMeasurableInteractor createMeasurableInteractor;

    /// <summary>
    /// The last applied precision. It is set to 5 in the constructor before Init, so Init can map
    /// it to CustomQualityMB. The Precision setter acts only when a new value differs from it.
    /// </summary>
    private int currentPrecision;

    private EditMeasurableInteractor editMeasurableInteractor;

    private InteractorWrapper interactorWrapper;

    /// <summary>
    /// Starts true. While false, the visibility updates return early and the series renderer
    /// decides whether MakeSpace runs.
    /// </summary>
    private bool isActive = true;

    /// <summary>
    /// Records whether the current ATFs were built for MaximumIntensity mode.
    /// UpdateAtfAfterRenderModeChange rebuilds every channel's ATF only when this flips.
    /// </summary>
    private bool isMipAtf;

    /// <summary>
    /// Set by RequestReloadData and cleared by ReloadDataNow and Dispose. Many requests made before
    /// the dispatcher runs collapse into one reload.
    /// </summary>
    private bool isReloadPending;

    /// <summary>
    /// The time point last loaded while following a running acquisition, or null outside that mode.
    /// ReloadDataNow uses it to skip reloading the same frame again.
    /// </summary>
    private int? lastLiveModeFrameLoaded;

    private Render3dLighting lighting;

    /// <summary>
    /// Points to whichever of the two legends contrasts with the current background. Only this one
    /// is ever made visible, and it follows the depth-coding state.
    /// </summary>
    private arivis.eve.UIImage activeRainbowLegend;

    /// <summary>
    /// A template built once in Init. UpdateDepthCodingState deep-copies it for each channel, so
    /// the template itself is never changed afterwards.
    /// </summary>
    private EveIntensityTransferFunction baseRainbowItf;

    /// <summary>
    /// Created when loading of the current time point starts and removed when it completes.
    /// PauseLoading removes it from the job manager but keeps the reference, so ResumeLoading can
    /// add it again.
    /// </summary>
    private ProgressJob currentTimepointProgressJob;

    private ProgressJob prefetchingProgressJob;

    /// <summary>
    /// Progress in percent, from 0 to 100. A value of 0 means no loading is in progress, and
    /// OnModelProgressChanged uses that to detect when loading starts.
    /// </summary>
    private double currentTimepointLoadingProgress;

    /// <summary>
    /// Prefetch progress in percent. It follows the same zero-means-idle rule as
    /// currentTimepointLoadingProgress.
    /// </summary>
    private double prefetchLoadingProgress;

    private bool isDepthCodingActive;

    private arivis.eve.UIImage rainbowLegendBright;

    private arivis.eve.UIImage rainbowLegendDark;

    /// <summary>
    /// store Measurables in a ZEN compatible format
    /// </summary>
    private MeasurableCollection measurablesCollection;

    private EveDataReader reader;

    private Render3dMode renderMode;

    private Scaling scaling;

    private ViewOperationModes viewOperationMode;

    private bool isZAxisInverted;

    private Render3dCamera camera;

    /// <summary>
    /// The order matters. The engine must exist before Init configures its model. The series
    /// renderer and the preview receive an already initialised instance. The surface renderer is
    /// only a factory at this point, so CreateSurfaceRenderer reads precision, reader and render
    /// mode when it is first used, not here.
    /// </summary>
    public ArivisRenderer(HandleRef parent, bool useDirectX, System.Drawing.Size? maxRenderResolution, bool followAcquisition)
    {
      DiverseExtensions.DebugEntry(Log);

      this.helper = new EveRenderer(parent, useDirectX);
      // Every model change flows through OnEveModelChanged, which refreshes the cached camera and
      // raises this class's events.
      this.helper.Model.EveModelChanged += this.OnEveModelChanged;
      this.currentPrecision = 5;
      this.Init(maxRenderResolution);
      this.seriesRenderer = new ArivisSeriesRenderer(this);
      this.seriesPreview = this.MakeSeriesPreview();
      this.surfaceRenderer = new LazySurfaceRenderer(this.CreateSurfaceRenderer);
      this.FollowAcquisition = followAcquisition;

      DiverseExtensions.DebugExit(Log);
    }

    public event EventHandler<ChannelVisibilityChangedEventArgs> ChannelVisibilityChanged;

    public event EventHandler ClipPlaneChanged;

    public event EventHandler MeasurementToolChanged;

    public event EventHandler RenderPropertyChanged;

    public event EventHandler RenderingStarted;

    public bool AreChannelsSplit { get; set; }

    public bool AreMeasurementsVisible
    {
      get
      {
        // The collection is created in Init, so it exists for the whole lifetime of the instance.
        return this.measurablesCollection.MeasurementsVisible;
      }

      set
      {
        this.VerifyAccess();
        this.measurablesCollection.MeasurementsVisible = value;
      }
    }

    public Render3dAxisStyle AxisStyle
    {
      get
      {
        return this.axisStyle;
      }

      set
      {
        this.VerifyAccess();
        this.axisStyle = value;

        // The measure box shows when either the box or the annotated axes are wanted. The outline
        // and grid follow the box flag, and the scale and its info follow the annotated-axes flag.
        this.helper.Model.RenderSettings.UI.ShowMeasurebox = this.axisStyle.IsBoxVisible || this.axisStyle.AreAnnotatedAxesVisible;
        this.helper.Model.RenderSettings.UI.ShowOrientationCross = this.axisStyle.AreColoredAxesVisible;
        this.helper.Model.RenderSettings.UI.MeasureboxSetup = new MeasureboxSetup
                                                              {
                                                                ShowOutlineBox = this.axisStyle.IsBoxVisible,
                                                                ShowGrid = this.axisStyle.IsBoxVisible,
                                                                ShowScale =
                                                                  this.axisStyle
                                                                    .AreAnnotatedAxesVisible,
                                                                ShowScaleInfo =
                                                                  this.axisStyle
                                                                    .AreAnnotatedAxesVisible
                                                              };
        this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
      }
    }

    public Color Background
    {
      get
      {
        // Only RGB is read back, so any alpha stored in the engine colour is dropped and the
        // result is opaque.
        var color = this.helper.Model.RenderSettings.UI.BackgroundColor1;
        return Color.FromRgb(color.R, color.G, color.B);
      }

      set
      {
        this.VerifyAccess();

        // Alpha is forced to 255, and both gradient colours get the same value, so the background
        // is a single solid colour.
        var backgroundColor = System.Drawing.Color.FromArgb(255, value.R, value.G, value.B);
        this.helper.Model.RenderSettings.UI.BackgroundColor1 = backgroundColor;
        this.helper.Model.RenderSettings.UI.BackgroundColor2 = backgroundColor;

        // A channel sum above 382, about half of 765, counts as a light background and gets dark
        // labels.
        var isLightBackground = (value.R + value.G + value.B) > 382;
        // For example, white (255, 255, 255) sums to 765 and gets black labels and a dark grid.
        // Mid grey (127, 127, 127) sums to 381 and gets light grey labels.
        this.helper.Model.RenderSettings.UI.LabelForeColor = isLightBackground ? System.Drawing.Color.Black : System.Drawing.Color.LightGray;
        this.helper.Model.RenderSettings.UI.MeasureBoxMainColor = isLightBackground ? System.Drawing.Color.Black : System.Drawing.Color.LightGray;
        this.helper.Model.RenderSettings.UI.MeasureBoxGridColor = isLightBackground ? System.Drawing.Color.FromArgb(255, 80, 80, 80) : System.Drawing.Color.Gray;

        // Swaps the legend without changing whether one is shown. The old legend is hidden and the
        // new one takes over its Visible flag, so a legend shown for depth coding stays shown when
        // the background changes.
        var visible = activeRainbowLegend.Visible;
        activeRainbowLegend.Visible = false;
        activeRainbowLegend = isLightBackground ? rainbowLegendDark : rainbowLegendBright;
        activeRainbowLegend.Visible = visible;

        this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
      }
    }

    public double BackgroundDistance { get; set; }

    public SubsetBounds Bounds
    {
      get
      {
        return this.bounds;
      }

      set
      {
        this.VerifyAccess();
        // Assigning the same bounds does nothing. New bounds move the current frame to StartT,
        // signal DataLoading and force the surfaces to update.
        if (value != this.bounds)
        {
          this.bounds = value;
          this.helper.Model.RenderSettings.CurrentFrame = this.bounds.StartT;
          this.helper.Model.RaiseModelChanges(EveModelChanges.DataLoading);
          this.surfaceRenderer.UpdateSurfaces(true);
        }
      }
    }

    public int BrandingImageId { get; private set; }

    public Render3dCamera Camera
    {
      get
      {
        return this.camera;
      }

      set
      {
        this.VerifyAccess();
        // The early return keeps a round trip from repeating. OnEveModelChanged writes the camera
        // field directly and does not call this setter.
        if (this.camera == value)
        {
          return;
        }

        this.camera = value;
        // The new camera is converted using the engine's current camera properties as the starting
        // point, and the result is written back before CameraSettingsChanged is raised.
        var cameraProperties = this.helper.Model.RenderSettings.Camera.getCameraProperties();
        var newCameraProperties = value.ToCameraProperties(cameraProperties);
        this.helper.Model.RenderSettings.Camera.setCameraProperties(newCameraProperties);
        this.helper.Model.RaiseModelChanges(EveModelChanges.CameraSettingsChanged);
      }
    }

    public Render3dClippingWedge ClippingWedge
    {
      set { Console.WriteLine(value); }
    }

    public Render3dScaleBar DepthCodingScaleBar
    {
      set
      {
        switch (value)
        {
          case Render3dScaleBar.Hidden:
          case Render3dScaleBar.Outside:
          case Render3dScaleBar.Inside:
            return;
          default:
            throw new ArgumentException("Unknown Render3dScaleBar " + value);
        }
      }
    }

    public EveRenderer EveRenderer
    {
      get
      {
        return this.helper;
      }
    }

    public double FlightSpeed { get; set; }

    [CanBeNull]
    public ImageDocument Image
    {
      get
      {
        // This is null whenever no reader is set, so the image and the reader always change
        // together.
        return this.Reader?.Image;
      }

      set
      {
        this.VerifyAccess();

        // Assigning null drops the reader. Any other value builds a new reader for the current
        // Bounds and only schedules the reload. In Apply(Image3dViewModel) the image is set before
        // Bounds, and ReloadDataNow later moves the reader to the image's own bounds.
        if (this.Image != value)
        {
          if (value == null)
          {
            this.Reader = null;
          }
          else
          {
            this.SetReader(value, this.Bounds);
          }
        }
      }
    }

    public bool IsActive
    {
      get
      {
        return this.isActive;
      }

      set
      {
        this.VerifyAccess();

        if (this.isActive != value)
        {
          Log.DebugFormat("set_IsActive({0}): {1}", value, this);
          this.isActive = value;
          // On activation, channel visibilities that were skipped while inactive are applied
          // again, and then loading and surface extraction resume.
          if (value)
          {
            this.UpdateVolumeDataVisibilities();
            this.Resume();
          }
          else
          {
            // On deactivation, work is aborted. MakeSpace runs on the UI context after the abort
            // finishes, but only if no series rendering is running. The check is repeated inside
            // the continuation because a series run may start while the abort is pending.
            var abortTask = this.AbortAsync();
            if (!this.SeriesRenderer.IsRunning)
            {
              abortTask.ContinueWith(
                t =>
                  {
                    if (!this.SeriesRenderer.IsRunning)
                    {
                      this.MakeSpace();
                    }
                  },
                TaskScheduler.FromCurrentSynchronizationContext());
            }
          }
        }
      }
    }

    public bool IsAutoRotate
    {
      get
      {
        return this.helper.Model.RenderSettings.UI.EnableMomentumMode;
      }

      set
      {
        this.VerifyAccess();

        this.helper.Model.RenderSettings.UI.EnableMomentumMode = value;
        // Turning momentum off while the model is still spinning also resets the momentum and ends
        // the interactive operation, so the view stops at once.
        if (!this.helper.Model.RenderSettings.UI.EnableMomentumMode)
        {
          if (this.helper.Model.RenderSettings.MomentumModeActive)
          {
            this.helper.Model.RenderSettings.resetMomentum();
            this.helper.Model.EndInteractiveOperation();
            this.helper.Model.RaiseModelChanges(EveModelChanges.CameraSettingsChanged | EveModelChanges.UISettingsChanged);
          }
        }
      }
    }

    public bool IsDepthCodingEnabled
    {
      get => this.isDepthCodingActive;
      // This setter has no VerifyAccess call. Each assignment rebuilds or clears the per-channel
      // override ITFs and switches the legend through UpdateDepthCodingState.
      set
      {
        this.isDepthCodingActive = value;
        UpdateDepthCodingState();
      }
    }

    public bool IsDisposed { get; private set; }

    public bool IsLogoVisible
    {
      get
      {
        // The logo is found by the id recorded in Init. If the element is missing, the getter
        // reports false and the setter does nothing.
        var logo = this.helper.Model.RenderSettings.UI.getUIElementById(this.BrandingImageId);
        return logo != null && logo.Visible;
      }

      set
      {
        var logo = this.helper.Model.RenderSettings.UI.getUIElementById(this.BrandingImageId);
        if (logo != null)
        {
          logo.Visible = value;
          this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
        }
      }
    }

    public bool IsMergedViewVisible { get; set; }

    public bool IsShadowVisible { get; set; }

    public bool IsWedgeClippingEnabled
    {
      set
      {
        // GeometryData is raised, which OnEveModelChanged turns into a ClipPlaneChanged event.
        this.helper.Model.RenderSettings.ClipMode = value ? ClipMode.ClipWedge : ClipMode.ClipCube;
        this.helper.Model.RaiseModelChanges(EveModelChanges.GeometryData);
      }
    }

    public bool IsClippingPlaneActive
    {
      get
      {
        var renderSettings = this.helper.Model.RenderSettings;
        // True if any of the three slice planes is enabled. PauseLoading and Resume use this to
        // keep volume data loading in surface mode while a plane clips the volume.
        return renderSettings.Slice1.Enabled ||
               renderSettings.Slice2.Enabled ||
               renderSettings.Slice3.Enabled;
      }
    }

    public Render3dLighting Lighting
    {
      get
      {
        return this.lighting;
      }

      set
      {
        this.VerifyAccess();

        this.lighting = value;
        // Brightness is given in percent, so 75 becomes an intensity of 0.75. Enhanced uniform
        // lighting is always turned off here.
        this.helper.Model.RenderSettings.Light.Intensity = (float)(this.lighting.Brightness / 100.0);
        this.helper.Model.RenderSettings.Light.SetDirection((float)this.lighting.Azimuth, (float)this.lighting.Elongation);
        this.helper.Model.RenderSettings.Light.EnhancedUniform = false;
        this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
      }
    }

    public Render3dMeasurementTool MeasurementTool
    {
      get
      {
        return this.createMeasurableInteractor.MeasurableType;
      }

      set
      {
        this.VerifyAccess();
        this.createMeasurableInteractor.MeasurableType = value;
      }
    }

    [CanBeNull]
    public Render3dMeasurableCollection Measurements
    {
      get
      {
        return this.measurablesCollection.ZenCollection;
      }

      set
      {
        this.VerifyAccess();
        this.measurablesCollection.ZenCollection = value;
      }
    }

    public ViewOperationModes MouseMode
    {
      get
      {
        return this.viewOperationMode;
      }

      set
      {
        this.VerifyAccess();
        this.viewOperationMode = value;

        // Only interactors whose direct base type is MeasurableInteractor are unwrapped. Going
        // back to the base interactor first stops measurable interactors from nesting inside each
        // other when the mode changes.
        if (this.interactorWrapper.ActiveInteractor?.GetType().BaseType == typeof(MeasurableInteractor))
        {
          // Disengage the currently active MeasurableInteractor but remember the base interactor
          this.interactorWrapper.ActiveInteractor = ((MeasurableInteractor)this.interactorWrapper.ActiveInteractor).BaseInteractor;
        }

        // EditMode modes correspond to our MeasurableInteractors
        switch (this.viewOperationMode)
        {
          // The edit and create interactors wrap whatever base interactor is active after the
          // unwrap. The other modes replace it with one of the engine's built-in interactors. A
          // mode not listed here keeps the unwrapped base interactor.
          case ViewOperationModes.DirectManipulation:
            this.editMeasurableInteractor.BaseInteractor = this.interactorWrapper.ActiveInteractor;
            this.editMeasurableInteractor.ProvideBaseInteractor = false;
            this.interactorWrapper.ActiveInteractor = this.editMeasurableInteractor;
            break;
          case ViewOperationModes.CreateMyToolMeasure:
            this.createMeasurableInteractor.BaseInteractor = this.interactorWrapper.ActiveInteractor;
            this.createMeasurableInteractor.ProvideBaseInteractor = false;
            this.interactorWrapper.ActiveInteractor = this.createMeasurableInteractor;
            break;
          case ViewOperationModes.Rotate3D:
            this.interactorWrapper.ActiveInteractor = this.helper.Model.Interactors.RotationInteractor;
            break;
          case ViewOperationModes.Zoom:
            this.interactorWrapper.ActiveInteractor = this.helper.Model.Interactors.ZoomInteractor;
            break;
          case ViewOperationModes.Pan:
            this.interactorWrapper.ActiveInteractor = this.helper.Model.Interactors.PanningInteractor;
            break;
          case ViewOperationModes.FlyThrough3D:
            this.interactorWrapper.ActiveInteractor = this.helper.Model.Interactors.FPSInteractor;
            break;
        }
      }
    }

    public int Precision
    {
      set
      {
        this.VerifyAccess();

        if (value != this.currentPrecision)
        {
          this.currentPrecision = value;
          // The surface renderer gets the new precision even when the volume quality does not
          // change. A reload is requested only when the mapped megabyte value actually differs
          // from the current one.
          this.surfaceRenderer.Precision = value;
          var customQualityMB = VolumeRenderingQualityMapping.GetMappedQuality(value) / 1024;
          if (customQualityMB != this.helper.Model.RenderSettings.DataSettings.CustomQualityMB)
          {
            this.helper.Model.RenderSettings.DataSettings.CustomQualityMB = customQualityMB;
            this.RequestReloadData();
          }
        }
      }
    }

    public double ProjectionAngle
    {
      get
      {
        // For example, a ProjectionFactor of 0.5 reads back as 40 degrees.
        return this.helper.Model.RenderSettings.Camera.ProjectionFactor * MaxProjectionAngle;
      }
    }

    public double ProjectionScaleZ
    {
      get
      {
        // This is expressed in percent, so a ZScaling of 1.5 reads as 150, and setting 150 stores
        // 1.5.
        return this.helper.Model.RenderSettings.ZScaling * 100; // ZScaling is relative to Z-AXIS
      }

      set
      {
        this.helper.Model.RenderSettings.ZScaling = (float)value / 100;
      }
    }

    public bool IsZAxisInverted
    {
      get
      {
        return this.isZAxisInverted;
      }

      set
      {
        if (this.isZAxisInverted != value)
        {
          // The field must be updated before GetIsXyzRightHanded runs, because that method reads
          // IsZAxisInverted. A reload is requested only when the reader's handedness actually
          // changes.
          this.isZAxisInverted = value;

          // arivis allows us to define left/right handed ordering internally, so we can treat this "inverted Z axis" correctly
          if (this.Image != null)
          {
            var newZOrder = this.GetIsXyzRightHanded(this.Image);
            if (this.Reader.IsXyzRightHanded != newZOrder)
            {
              this.Reader.IsXyzRightHanded = newZOrder;
              this.RequestReloadData();
            }
          }
        }
      }
    }

    public EveDataReader Reader
    {
      get
      {
        return this.reader;
      }

      private set
      {
        this.VerifyAccess();
        if (value == this.reader)
        {
          return;
        }

        // When one reader replaces another, the old reader's channel settings are copied over so
        // they are not lost when the image changes.
        if (value != null && this.reader != null)
        {
          value.SetChannelSettings(this.reader.GetChannelSettings());
        }

        this.reader = value;
        // The surface renderer works from the same reader, so both always see the same data.
        this.surfaceRenderer.Reader = value;
      }
    }

    public Render3dMode RenderMode
    {
      get
      {
        return this.renderMode;
      }

      set
      {
        DiverseExtensions.DebugEntry(Log);
        Log.Debug("RenderMode: set: " + value);

        this.VerifyAccess();

        this.renderMode = value;
        // Mip uses MaximumIntensity and leaves the light mode unchanged. Brightest and Mixed use
        // MIP with the light off. MIPDepthCoding uses MIP with two-sided lighting.
        // SurfaceRendering uses isosurfaces and pauses volume loading, and it is the only mode
        // that pauses. Surfaces show only in SurfaceRendering and Mixed.
        switch (this.renderMode)
        {
          case Render3dMode.Mip:
            this.helper.Model.RenderSettings.RenderMode = arivis.eve.RenderMode.MaximumIntensity;
            this.surfaceRenderer.AreSurfacesVisible = false;
            this.surfaceRenderer.IsInMixedMode = false;
            this.ResumeLoading();
            break;
          case Render3dMode.Brightest:
            this.helper.Model.RenderSettings.RenderMode = arivis.eve.RenderMode.MaximumIntensityProjection;
            this.helper.Model.RenderSettings.Light.Lightmode = Lightmode.Off;
            this.surfaceRenderer.AreSurfacesVisible = false;
            this.surfaceRenderer.IsInMixedMode = false;
            this.ResumeLoading();
            break;
          case Render3dMode.SurfaceRendering:
            this.helper.Model.RenderSettings.RenderMode = arivis.eve.RenderMode.Isosurface;
            this.helper.Model.RenderSettings.Light.Lightmode = Lightmode.TwoSidedLightingWhenLit;
            this.surfaceRenderer.AreSurfacesVisible = true;
            this.surfaceRenderer.IsInMixedMode = false;
            this.PauseLoading();
            break;
          case Render3dMode.Mixed:
            this.helper.Model.RenderSettings.RenderMode = arivis.eve.RenderMode.MaximumIntensityProjection;
            this.helper.Model.RenderSettings.Light.Lightmode = Lightmode.Off;
            this.surfaceRenderer.AreSurfacesVisible = true;
            this.surfaceRenderer.IsInMixedMode = true;
            this.ResumeLoading();
            break;
          case Render3dMode.MIPDepthCoding:
            this.helper.Model.RenderSettings.RenderMode = arivis.eve.RenderMode.MaximumIntensityProjection;
            this.helper.Model.RenderSettings.Light.Lightmode = Lightmode.TwoSidedLightingWhenLit;
            this.surfaceRenderer.AreSurfacesVisible = false;
            this.surfaceRenderer.IsInMixedMode = false;
            this.ResumeLoading();
            break;
          default:
            throw new ArgumentOutOfRangeException("value", "Unknown render mode " + value);
        }

        // After the mode switch, volume visibility is applied again (surface mode skips this), the
        // ATFs are rebuilt if MaximumIntensity was entered or left, and then one combined change
        // is raised.
        this.UpdateVolumeDataVisibilities();
        this.UpdateAtfAfterRenderModeChange();

        this.helper.Model.RaiseModelChanges(EveModelChanges.DataSettingsChanged | EveModelChanges.UISettingsChanged);
        DiverseExtensions.DebugExit(Log);
      }
    }

    public ISeriesRenderer SeriesRenderer
    {
      get
      {
        return this.seriesRenderer;
      }
    }

    public ISeriesPreview SeriesPreview
    {
      get
      {
        return this.seriesPreview;
      }
    }

    [CanBeNull]
    public Scaling Scaling
    {
      get
      {
        return this.scaling;
      }

      set
      {
        this.VerifyAccess();
        this.scaling = value;
        if (this.reader != null)
        {
          this.reader.Scaling = value;
          this.RequestReloadData();
        }
      }
    }

    public bool ShiftPressed { get; set; }

    public double SurfaceRoughness { get; set; }

    public HandleRef? WindowHandle
    {
      get
      {
        return this.helper.Handle;
      }
    }

    [CanBeNull]
    private SubsetBounds ImageBounds
    {
      get
      {
        return this.Image?.Bounds;
      }
    }

    public bool FollowAcquisition { get; set; }

    public bool FollowAcquisitionUpdateOnCompleteFrame { get; set; }

    public Task AbortAsync()
    {
      this.VerifyAccess();

      // do not allow any further changes, see RB-71650
      this.seriesPreview.StopPreview();

      // Forcing the pause stops loading even while a clipping plane is active. The returned task
      // covers only the abort of surface extraction.
      this.PauseLoading(true);

      return this.surfaceRenderer.AbortSurfaceExtraction();
    }

    public void Apply([NotNull] Render3dSettings settings)
    {
      this.VerifyAccess();

      if (settings == null)
      {
        throw new ArgumentNullException("settings");
      }

      // The order matters. Bounds and render mode are set before channels. Apply(channelSettings)
      // rebuilds the channels list before SetClipping indexes it by position. Depth coding is set
      // before Background, so the legend swap keeps the right visibility.
      this.Bounds = settings.Bounds;
      this.MeasurementTool = settings.MeasurementTool;
      this.RenderMode = settings.SelectedRenderMode;
      this.Precision = settings.Precision;
      this.Camera = settings.Camera;
      this.AxisStyle = settings.AxisStyle;
      this.IsDepthCodingEnabled = settings.IsDepthCodingEnabled;
      this.DepthCodingScaleBar = settings.DepthCodingScaleBar;
      this.Background = settings.Background;
      // The background distance arrives in percent and is stored as a fraction, so 50 becomes 0.5.
      this.BackgroundDistance = settings.BackgroundDistance / 100;
      this.Lighting = settings.Lighting;
      this.IsShadowVisible = settings.IsShadowVisible;
      this.IsAutoRotate = settings.IsAutoRotate;
      this.SurfaceRoughness = settings.SurfaceRoughness;

      this.SetProjection(settings.Projection);
      this.Apply(settings.ChannelSettings);
      this.SetClipping(settings.Clipping, settings.ChannelSettings);
      this.ClippingWedge = settings.Clipping.Wedge;
      this.IsWedgeClippingEnabled = settings.Clipping.IsWedgeEnabled;
      this.Apply(settings.RendererConfiguration);
    }

    public void Apply([NotNull] Image3dViewModel viewModel)
    {
      this.VerifyAccess();

      if (viewModel == null)
      {
        throw new ArgumentNullException("viewModel");
      }

      // The image is assigned first so that Scaling can reach the new reader. Anything that is not
      // an ImageDocument clears the reader.
      this.Image = viewModel.Data as ImageDocument;
      this.Bounds = viewModel.ImageAccessorBounds;
      this.Scaling = viewModel.Scaling;
      this.Apply(viewModel.RenderSettings);
      this.MouseMode = viewModel.OperationMode;
      this.Measurements = viewModel.Measurements;
      // Measurements count as visible only when a collection exists and its IsVisible flag is set.
      this.AreMeasurementsVisible = this.Measurements != null && this.Measurements.IsVisible;
      this.SetProjection(viewModel.RenderSettings.Projection);
    }

    public void Apply([CanBeNull] Render3dMeasurableCollection measurableCollection, [CanBeNull] string propertyName)
    {
      this.VerifyAccess();
      if (measurableCollection == null)
      {
        return;
      }

      if (string.IsNullOrEmpty(propertyName))
      {
        // With no property name, every public property name of the collection type is applied in
        // turn through the recursive call. Names that the switch below does not list are ignored.
        var propertyNames = from pinfo in typeof(Render3dMeasurableCollection).GetProperties() select pinfo.Name; // note: this is slow, so we use it only "once", i.e. when no property name is given
        foreach (var name in propertyNames)
        {
          this.Apply(measurableCollection, name);
        }
      }
      else
      {
        switch (propertyName)
        {
          case "IsVisible":
            this.AreMeasurementsVisible = measurableCollection.IsVisible;
            break;
          case "IsTextVisible":
            // The label flag goes straight to the collection, and UISettingsChanged makes the
            // engine redraw the labels.
            this.measurablesCollection.LabelsVisible = measurableCollection.IsTextVisible;
            this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
            break;
          case "IsDrawOnTopEnabled":
            this.measurablesCollection.UpdateMeasurableRenderMode();
            this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
            break;
          case "IsKeepToolEnabled":
            break;
          case "CurrentItem":
            this.measurablesCollection.UpdateSelection();
            break;
          default:
            break;
        }
      }
    }

    public void Apply([NotNull] Render3dRendererConfiguration newConfiguration)
    {
      // Exactly these three property names are applied, one at a time, through the per-property
      // overload.
      this.Apply(newConfiguration, "InteractiveAccuracy");
      this.Apply(newConfiguration, "InteractivePrecision");
      this.Apply(newConfiguration, "IsLogoInViewer");
    }

    public void Apply([NotNull] Render3dRendererConfiguration config, [CanBeNull] string propertyName)
    {
      if (string.IsNullOrEmpty(propertyName))
      {
        this.Apply(config);
      }

      switch (propertyName)
      {
        case "InteractiveAccuracy":
          // Both performance values arrive in percent, so an accuracy of 80 becomes 0.8.
          this.helper.Model.RenderSettings.PerformanceSettings.InteractiveAccuracy = (float)(config.InteractiveAccuracy / 100.0);
          break;
        case "InteractivePrecision":
          this.helper.Model.RenderSettings.PerformanceSettings.InteractivePrecision = (float)(config.InteractivePrecision / 100.0);
          break;
        case "IsLogoInViewer":
          this.IsLogoVisible = config.IsLogoInViewer;
          break;
        default:
          Log.Warn(string.Format("Error: ArivisRenderer: Ignoring unknown Render3dConfiguration property {0}", propertyName));
          break;
      }
    }

    public void Apply([NotNull] IList<Render3dChannelSetting> channelSettings)
    {
      this.VerifyAccess();

      if (channelSettings == null)
      {
        throw new ArgumentNullException("channelSettings");
      }

      // The reader receives the channel definitions before the local list is rebuilt. Without a
      // reader, this step does nothing.
      this.WriteChannelSettingsToReader(channelSettings.Select(
        channelSetting3D =>
          {
            return channelSetting3D.Channel;
          }));

      // The list is cleared and refilled in settings order, so index i matches channelSettings[i].
      // Each Apply(i, …) call passes an empty property name and finds the channel just added by
      // its id, so every property is applied.
      this.channels.Clear();

      for (var i = 0; i < channelSettings.Count; i++)
      {
        this.channels.Add(new Channel(channelSettings[i].Channel.Id));
        this.Apply(i, channelSettings[i], string.Empty, string.Empty);
      }
    }

    public void Apply(int channel, [NotNull] Render3dChannelSetting channelSetting, [CanBeNull] string propertyName, string channelPropertyName = null)
    {
      this.VerifyAccess();

      if (channelSetting == null)
      {
        throw new ArgumentNullException("channelSetting");
      }

      // why is this code so complicated? It is structured towards the minimal operation,
      // in cases when we only want to apply a small change in the UI.
      // Channels are looked up by channel id, not by index. An unknown id adds a channel and
      // forces a full update of all its properties.
      var c = this.channels.FirstOrDefault(existing => existing.Id == channelSetting.Channel.Id);

      var tryUpdateAll = c == null;
      if (tryUpdateAll)
      {
        c = new Channel(channelSetting.Channel.Id);
        this.channels.Add(c); // remember the channel definition in a list for later use in "apply clipping" function
      }

      // During a full update, ApplyChannel runs before ApplyTransparency, because the depth-coding
      // ramp computed there reads the DataMapping that ApplyChannel has just stored.
      if (tryUpdateAll || string.IsNullOrEmpty(propertyName))
      {
        this.ApplyChannel(c, channel, channelSetting, channelPropertyName, true);
        this.SetChannelOnOff(c, channel, channelSetting.IsSelected);
        this.ApplyTransparency(c, channel, channelSetting, true);
        this.ApplySurfaceMaterialProperties(c, channel, channelSetting);
        this.ApplySurfaceLevel(c, channel, channelSetting, true);
        this.ApplyClippingSettings(c, channel, channelSetting);
        c.SurfaceDataVisibleInMixed = channelSetting.IsSurfaceVisibleInMixedMode;
        c.VolumeDataVisibleInMixed = channelSetting.IsTransparencyVisibleInMixedMode;
      }
      else
      {
        switch (propertyName)
        {
          case "Channel":
            // The channel property name is passed on, so ApplyChannel can decide whether the data
            // mapping changed or only the colour.
            this.ApplyChannel(c, channel, channelSetting, channelPropertyName);
            break;
          case "TransparencyThreshold":
          case "TransparencyRamp":
          case "TransparencyMaximum":
            this.ApplyTransparency(c, channel, channelSetting);
            break;
          case "SurfaceLevel":
            this.ApplySurfaceLevel(c, channel, channelSetting);
            break;
          case "AmbientLightIntensity":
          case "SpecularLightIntensity":
          case "Shininess":
            this.ApplySurfaceMaterialProperties(c, channel, channelSetting);
            // ApplySurfaceMaterialProperties raises no model change itself, so the redraw is
            // triggered here.
            this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
            break;
          case "IsSelected":
            this.SetChannelOnOff(c, channel, channelSetting.IsSelected);
            break;
          case "IsTransparencyVisibleInMixedMode":
            c.VolumeDataVisibleInMixed = channelSetting.IsTransparencyVisibleInMixedMode;
            // Only this one channel's volume visibility is recomputed, which keeps the limit on
            // visible volume channels enforced.
            this.UpdateVolumeDataVisibility(channel, c);
            break;
          case "IsSurfaceVisibleInMixedMode":
            c.SurfaceDataVisibleInMixed = channelSetting.IsSurfaceVisibleInMixedMode;
            this.surfaceRenderer.UpdateVisibilities();
            break;
        }
      }
    }

    public void Dispose()
    {
      this.VerifyAccess();
      this.Dispose(true);
    }

    public void EndInit()
    {
      // ReloadDataNow only acts while isReloadPending is set. A reload requested by earlier
      // setters therefore runs synchronously here, and the queued dispatcher call later finds the
      // flag cleared and does nothing.
      this.ReloadDataNow();
    }

    public double GetClippingPosition(ImagePlane plane)
    {
      this.VerifyAccess();
      // The slice's absolute position and normal are converted into the percentage that
      // CalculateRelativePosition produces.
      var slice = this.helper.Model.RenderSettings.GetSlice(plane);
      return this.CalculateRelativePosition(slice.Position, slice.Normal);
    }

    public void InteractionEnded(object id)
    {
      this.VerifyAccess();
      // This pairs with InteractionStarting. UISettingsChanged is raised afterwards so the final
      // frame is rendered once the interaction ends.
      this.helper.Model.EndInteractiveOperation();
      this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
    }

    public void InteractionStarting(object id)
    {
      this.VerifyAccess();
      this.helper.Model.StartInteractiveOperation();
    }

    public void RequestReloadData()
    {
      // Only the first request posts a ReloadDataNow at Background priority. Later requests made
      // before it runs are absorbed by the flag.
      if (!this.isReloadPending)
      {
        this.isReloadPending = true;
        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.ReloadDataNow));
      }
    }

    public void Resume()
    {
      DiverseExtensions.DebugEntry(Log);

      this.VerifyAccess();
      // In surface rendering, volume loading stays paused unless a clipping plane is active. This
      // mirrors the exception in PauseLoading.
      if (this.RenderMode != Render3dMode.SurfaceRendering || this.IsClippingPlaneActive)
      {
        this.ResumeLoading();
      }

      this.surfaceRenderer.ResumeSurfaceExtraction();

      DiverseExtensions.DebugExit(Log);
    }

    public void Rotate(ImageDimension axis, double angle)
    {
      this.VerifyAccess();

      var camera = this.helper.Model.RenderSettings.Camera;
      switch (axis)
      {
        // Pitch uses the angle as given, while yaw and roll use the negated angle.
        case ImageDimension.X:
          camera.RotateModelPitch((float)angle);
          break;
        case ImageDimension.Y:
          camera.RotateModelYaw((float)-angle);
          break;
        case ImageDimension.Z:
          camera.RotateModelRoll((float)-angle);
          break;
        default:
          throw new ArgumentOutOfRangeException("axis");
      }

      this.helper.Model.RaiseModelChanges(EveModelChanges.CameraSettingsChanged | EveModelChanges.UISettingsChanged);
    }

    public void SetClipping([NotNull] Render3dClipping clipping, [CanBeNull] IList<Render3dChannelSetting> channelSettings)
    {
      this.VerifyAccess();

      if (clipping == null)
      {
        throw new ArgumentNullException("clipping");
      }

      // Only the plane named by the clipping is changed. The channel clipping settings are matched
      // to this.channels by position, so they must arrive in the same order as the list.
      var slice = this.helper.Model.RenderSettings.GetSlice(clipping.Plane);
      slice.Apply(clipping, this.helper.Model.RenderSettings);

      if (channelSettings != null)
      {
        for (var i = 0; i < channelSettings.Count; i++)
        {
          this.ApplyClippingSettings(this.channels[i], i, channelSettings[i]);
        }
      }

      // Marking the geometry dirty and raising GeometryData makes the engine rebuild its clip
      // geometry. This also leads to ClipPlaneChanged through OnEveModelChanged.
      this.helper.Model.RenderSettings.Geometry.SetPropsDirty();
      this.helper.Model.RaiseModelChanges(EveModelChanges.GeometryData);

      // Any enabled slice plane restarts volume loading, even in surface rendering mode.
      if (this.IsClippingPlaneActive)
      {
        this.ResumeLoading();
      }
    }

    public void SetClipping([CanBeNull] IEnumerable<Render3dClipping> clippings, [CanBeNull] IList<Render3dChannelSetting> channelSettings)
    {
      this.VerifyAccess();

      if (clippings != null)
      {
        // Each plane is applied once, using the first clipping given for it. For example, two XY
        // entries and one XZ entry lead to two SetClipping calls, and the second XY entry is
        // ignored.
        var clipPlanes = clippings.Select(item => item.Plane).Distinct();
        var distinctClippings = clipPlanes.Select(plane => clippings.First(clip => clip.Plane == plane));
        foreach (var clipping in distinctClippings)
        {
          this.SetClipping(clipping, channelSettings);
        }
      }
    }

    public void SetProjection([CanBeNull] Render3dProjection value)
    {
      this.VerifyAccess();
      if (value != null)
      {
        this.ProjectionScaleZ = value.ScaleZ;
        this.IsZAxisInverted = value.IsZAxisInverted;
        // Stereo uses anaglyph projection with the left eye always red. The eye separation and
        // parallax arrive in percent, so an offset of 5 becomes 0.05.
        if (value.IsStereoEnabled)
        {
          this.helper.Model.RenderSettings.UI.EnableStereo = true;

          this.helper.Model.RenderSettings.Camera.EyeSeparationFactor = (float)value.StereoCameraOffset / 100;
          this.helper.Model.RenderSettings.Camera.FocalLengthAdjustment = (float)value.StereoParallax / 100;

          this.helper.Model.RenderSettings.UI.ProjectionMode = ProjectionMode.Anaglyph;
          this.helper.Model.RenderSettings.UI.AnaglyghColorLeft = System.Drawing.Color.FromArgb(255, 255, 0, 0);
          // The right eye is green for RedGreen and cyan for RedCyan. Any other mode throws, after
          // stereo has already been turned on above.
          switch (value.StereoMode)
          {
            case Render3dStereoMode.RedGreen:
              this.helper.Model.RenderSettings.UI.AnaglyghColorRight = System.Drawing.Color.FromArgb(255, 00, 255, 00);
              break;
            case Render3dStereoMode.RedCyan:
              this.helper.Model.RenderSettings.UI.AnaglyghColorRight = System.Drawing.Color.FromArgb(255, 00, 255, 255);
              break;
            default:
              throw new NotSupportedException("Unknown stereo mode " + value.StereoMode);
          }
        }
        else
        {
          this.helper.Model.RenderSettings.UI.EnableStereo = false;
          this.helper.Model.RenderSettings.UI.ProjectionMode = ProjectionMode.Standard;
        }

        // For example, a projection angle of 40 divided by 80 gives a factor of 0.5.
        this.helper.Model.RenderSettings.Camera.ProjectionFactor = (float)value.ProjectionAngle / MaxProjectionAngle;
        this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
      }
    }

    internal void EnableOnlineDeskewing(bool enable)
    {
      // The defaults are 45 degrees around X. The options service can override both, and an axis
      // string other than "X" or "Y" keeps X.
      if (enable)
      {
        float skewAngle = 45;
        var skewAxis = SkewAxis.X;
        var optionsService = ApplicationServiceProvider.Instance.TryGetService<IOptionsService>();
        if (optionsService != null)
        {
          skewAngle = optionsService.GetValue("OnlineDeskewAngle", 45);
          switch (optionsService.GetValue("OnlineDeskewAxis", "X"))
          {
            case "X":
              skewAxis = SkewAxis.X;
              break;
            case "Y":
              skewAxis = SkewAxis.Y;
              break;
          }
        }

        this.helper.Model.RenderSettings.DataSettings.SkewAxis = skewAxis;
        this.helper.Model.RenderSettings.DataSettings.SkewAngle = skewAngle;
      }
      else
      {
        this.helper.Model.RenderSettings.DataSettings.SkewAxis = SkewAxis.None;
        this.helper.Model.RenderSettings.DataSettings.SkewAngle = 0;
      }

      // Changing the skew alters how the volume is laid out, so VolumeData is raised rather than a
      // UI change only.
      this.helper.Model.RaiseModelChanges(EveModelChanges.VolumeData);
    }

    public override string ToString()
    {
      // This produces text such as "ArivisRenderer(1234), image (deactivated)" and is used in the
      // log messages throughout the class.
      var builder = new StringBuilder(this.GetType().Name)
        .Append('(')
        .Append(this.GetHashCode().ToString(CultureInfo.InvariantCulture))
        .Append(')');
      if (this.Image != null)
      {
        builder.Append(", ").Append(this.Image);
      }

      if (this.IsDisposed)
      {
        builder.Append(" (disposed)");
      }
      else if (!this.IsActive)
      {
        builder.Append(" (deactivated)");
      }

      return builder.ToString();
    }

    internal static void BuildAtfForChannel(EveModel model, int channel, double threshold, double ramp, double maximum, double depthcodingMipRamp = 1.0)
    {
      // A channel index past the model's channel count is ignored, which happens when settings
      // arrive before data is loaded.
      if (channel >= model.RenderSettings.Channels.Count)
      {
        return;
      }

      var itf = (EveIntensityTransferFunction)model.RenderSettings.Channels[channel].ITF;
      var itfOverride = (EveIntensityTransferFunction)model.RenderSettings.Channels[channel].ITFOverride;
      // Inputs are percentages. The maximum is cubed, so threshold 20, ramp 50 and maximum 50 give
      // 0.2, 0.5 and 0.125.
      var thresholdValue = threshold / 100;
      var rampValue = ramp / 100;
      var maximumValue = Math.Pow(maximum / 100, 3);

      // In MaximumIntensity mode, the main ATF uses a ramp of 0.01 and a maximum of 1, and the
      // override ATF gets the depth-coding ramp. In every other mode both use the percentage
      // values.
      if (model.RenderSettings.RenderMode == arivis.eve.RenderMode.MaximumIntensity)
      {
        BuildAtf(itf, thresholdValue, 0.01, 1);
        BuildAtf(itfOverride, thresholdValue, depthcodingMipRamp, 1);
      }
      else
      {
        BuildAtf(itf, thresholdValue, rampValue, maximumValue);
        BuildAtf(itfOverride, thresholdValue, rampValue, maximumValue);
      }
    }

    private static void BuildAtf(EveIntensityTransferFunction itf, double threshold, double ramp, double maximum)
    {
      // All three values are set before BuildAtf is called, so the table is built from a
      // consistent set of values.
      itf.LowerThreshold = (float)threshold;
      itf.Ramp = (float)ramp;
      itf.Maximum = (float)maximum;
      itf.BuildAtf();
    }

    internal void OnRenderingStarted()
    {
      // The handler is invoked on the calling thread, without marshalling to the dispatcher.
      if (this.RenderingStarted != null)
      {
        this.RenderingStarted(this, EventArgs.Empty);
      }
    }

    internal void WriteChannelSettingsToReader(IEnumerable<ChannelSetting> settings)
    {
      // Without a reader, this does nothing.
      this.Reader?.SetChannelSettings(settings);
    }

    // calculates slicePosition by: Positions and normal vector of Clipping Planes,
    // which are calculated in ArivisRenderer.SetClipping.
    internal double CalculateRelativePosition(Vector3 absolutePosition, Vector3 normalVector)
    {
      // The absolute position is first divided by the volume dimension. A result of zero on every
      // axis means the centre, and the method returns 0 at once.
      var volumeDimension = this.helper.Model.RenderSettings.VolumeDimension;
      var voxelScaling = this.helper.Model.RenderSettings.VoxelScaling;
      var normalizedRenderEngineSpacePositionX = absolutePosition.X / volumeDimension.X;
      var normalizedRenderEngineSpacePositionY = absolutePosition.Y / volumeDimension.Y;
      var normalizedRenderEngineSpacePositionZ = absolutePosition.Z / volumeDimension.Z;
      if (normalizedRenderEngineSpacePositionX == 0 &&
          normalizedRenderEngineSpacePositionY == 0 &&
          normalizedRenderEngineSpacePositionZ == 0)
      {
        // The position is just the volume center point, no need for calculations
        return 0;
      }

      var normalizedRenderEngineSpacePosition = new Vector3(normalizedRenderEngineSpacePositionX, normalizedRenderEngineSpacePositionY, normalizedRenderEngineSpacePositionZ);

      // Normalize the slice normal
      var scaledNormal = normalVector.ScaleVector(volumeDimension);
      scaledNormal.Normalize();

      // Half the extent of the voxel scaling along the normal. Dividing by this gives 100 when the
      // offset from the centre equals that extent.
      double positionRange = 0.5f *
                          (Math.Abs(scaledNormal.X * voxelScaling.X) +
                           Math.Abs(scaledNormal.Y * voxelScaling.Y) +
                           Math.Abs(scaledNormal.Z * voxelScaling.Z));

      // Calculate the projection of position to the normal vector
      var scalarCorrectedSlicePosition = Vector3.Dot(normalizedRenderEngineSpacePosition, scaledNormal) / Vector3.Dot(scaledNormal, scaledNormal);

      // Recalculate relative the normalized slice position
      return scalarCorrectedSlicePosition / positionRange * 100;
    }
    
    internal void DisengageInteractor()
    {
      // The interactor wrapper disengages the current interactor, passing true.
      this.interactorWrapper.Disengage(true);
    }

    private void SetReader(ImageDocument image, SubsetBounds subsetBounds)
    {
      // The new reader takes the current Scaling and a handedness that already accounts for the Z
      // inversion. The data itself is loaded later, by the scheduled reload.
      this.Reader = new EveDataReader(image, subsetBounds)
      {
        Scaling = this.Scaling,
        IsXyzRightHanded = this.GetIsXyzRightHanded(image),
      };
      this.RequestReloadData();
    }

    private void ApplyChannel(Channel c, int channel, Render3dChannelSetting channelSetting, string channelPropertyName, bool forceUpdate = false)
    {
      // Channels with 8-bit components apply their intensity mapping through the ITF. Other
      // channels depend on the reader, so a mapping change for them needs a reload.
      var isMappingDataDependent = this.UsesItfForDataMapping(channel);

      // did the channel's color, intensity mapping etc change?
      var colorChanged = c.Color != channelSetting.Channel.Color;
      c.Color = channelSetting.Channel.Color;
      c.Low = channelSetting.Channel.Low;
      c.High = channelSetting.Channel.High;
      c.DataMapping = channelSetting.Channel;
      var dataMappingChanged = forceUpdate || InteropExtensions.DataMappingHasChanged(channelPropertyName);
      if (forceUpdate || colorChanged || (isMappingDataDependent && dataMappingChanged))
      {
        this.BuildItfForChannel(channel, c.Color, c.DataMapping);
        this.surfaceRenderer.UpdateColors();
      }

      // For example, a 16-bit channel whose Low or High changed requests a reload, while an 8-bit
      // channel only gets a new ITF. A forced update on a non-8-bit channel does both.
      if (!isMappingDataDependent && dataMappingChanged)
      {
        this.RequestReloadData(); // we have to reload data to rebuild ITF
      }
    }

    private void ApplyClippingSettings(Channel c, int channel, Render3dChannelSetting channelSetting)
    {
      // The channel stores its own clip settings, and the surface renderer reads them from the
      // shared channels list.
      c.ApplyClipping(channelSetting);
      this.surfaceRenderer.UpdateClipping();
    }

    private void ApplySurfaceLevel(Channel c, int channel, Render3dChannelSetting channelSetting, bool forceUpdate = false)
    {
      // Surfaces are recalculated only when the level changes or an update is forced. Extracting
      // surfaces is the expensive step.
      if (forceUpdate || c.SurfaceLevel != channelSetting.SurfaceLevel)
      {
        c.SurfaceLevel = channelSetting.SurfaceLevel;
        this.surfaceRenderer.RecalculateSurface(channel);
      }
    }

    private void ApplySurfaceMaterialProperties(Channel c, int channel, Render3dChannelSetting channelSetting)
    {
      c.ApplyMaterialProperties(channelSetting);
      this.surfaceRenderer.UpdateMaterialProperties();
    }

    private void ApplyTransparency(Channel c, int channel, Render3dChannelSetting channelSetting, bool forceUpdate = false)
    {
      // Nothing is rebuilt unless one of the three transparency values differs or an update is
      // forced.
      if (forceUpdate || (c.TransparencyThreshold != channelSetting.TransparencyThreshold || c.TransparencyRamp != channelSetting.TransparencyRamp || c.TransparencyMaximum != channelSetting.TransparencyMaximum))
      {
        c.TransparencyMaximum = channelSetting.TransparencyMaximum;
        c.TransparencyRamp = channelSetting.TransparencyRamp;
        c.TransparencyThreshold = channelSetting.TransparencyThreshold;

        // The depth-coding ramp depends on the DataMapping that ApplyChannel stored earlier.
        var depthcodingMipRamp = CalculateMipDepthcodingRamp(c.DataMapping);

        BuildAtfForChannel(this.helper.Model, channel, c.TransparencyThreshold, c.TransparencyRamp, c.TransparencyMaximum, depthcodingMipRamp);
        this.helper.Model.RaiseModelChanges(EveModelChanges.DataSettingsChanged | EveModelChanges.UISettingsChanged);
      }
    }

    /// <summary>
    /// Calculates the ramp for MIPDepthcoding. Since arivis rendering engine uses different exponents for
    /// MIP and MIPDepthcoding, a special ramp needs to be calculated in MIPDepthcoding, to ensure same thresholding of layer and data.
    /// </summary>
    internal static double CalculateMipDepthcodingRamp(ChannelSetting channel)
    {
      // Used for any channel whose pixel type is not Gray8, and when the channel is missing.
      const double DefaultRampAtod = 0.5;

      if (channel == null || channel.PixelType != PixelType.Gray8)
      {
        // Arivis rendering engine uses a different data type offset for 16bit data (RB-2789) (RB-2566)
        return DefaultRampAtod;
      }

      // For Gray8 channels the ramp is the width of the display range. For example, High 0.8 and
      // Low 0.2 give 0.6.
      return channel.High - channel.Low;
    }

    /// <summary>
    /// Handles the MeasurableCreationCompleted event of the measurable interactor control.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="createdMeasurable">The created <see cref="Render3dMeasurable" />.</param>
    private void CreateMeasurableInteractorMeasurableCreationCompleted(object sender, Render3dMeasurable createdMeasurable)
    {
      // Label the measurable
      this.measurablesCollection.AddLabelForMeasurable(createdMeasurable);

      // Change back to direct manipulation if this is not a continuous measurement
      if (!this.measurablesCollection.ZenCollection.IsKeepToolEnabled && createdMeasurable.Tool == this.MeasurementTool
      )
      {
        this.MeasurementTool = Render3dMeasurementTool.None;
        this.MouseMode = ViewOperationModes.DirectManipulation;
        this.MeasurementToolChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// This function is called only once.
    /// </summary>
    private SurfaceRenderer CreateSurfaceRenderer()
    {
      Log.Debug("CreateSurfaceRenderer(): " + this);
      // Precision, reader and mixed-mode flag are copied once, at creation time. Later changes
      // reach the surface renderer through the setters. The channels list is shared by reference,
      // not copied.
      return new SurfaceRenderer(this.helper.Model, this.channels)
      {
        Precision = this.currentPrecision,
        Reader = this.Reader,
        IsInMixedMode = this.RenderMode == Render3dMode.Mixed
      };
    }

    private void Dispose(bool disposing)
    {
      // Each shutdown stage waits at most 1.5 seconds. finishedInTime turns false as soon as any
      // stage times out, and a timeout leads to a user warning instead of a hang.
      DiverseExtensions.DebugEntry(Log);

      // Repeated calls return without doing anything. IsDisposed is set only after the progress
      // jobs are removed.
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          this.isReloadPending = false;
          var finishedInTime = true;
          var waitingPeriod = TimeSpan.FromMilliseconds(1500); // about 12 frames

          Log.Debug("Dispose(): Stopping series preview.");
          this.seriesPreview.StopPreview();

          Log.Debug("Dispose(): Stopping series renderer.");
          // Waits on the series renderer abort. If the wait throws an AggregateException, the
          // assignment never happens, so a faulted stage still counts as finished in time.
          var abortTask = this.seriesRenderer.AbortAsync();
          try
          {
            finishedInTime = abortTask.Wait(waitingPeriod);
          }
          catch (AggregateException)
          {
          }

          Log.Debug("Dispose(): Stopping loading of volume data and/or surface extraction.");
          abortTask = this.AbortAsync();
          try
          {
            // The non-short-circuit & makes every later stage wait, even after an earlier stage
            // has already timed out.
            finishedInTime = finishedInTime & abortTask.Wait(waitingPeriod);
          }
          catch (AggregateException)
          {
          }

          // Members are disposed and the engine controller shut down on a background task, so a
          // hang there only costs the bounded wait instead of blocking the UI thread.
          abortTask = Task.Factory.StartNew(() =>
          {
            Log.Debug("Dispose(): Disposing disposable members.");

            // Dispose members
            this.seriesRenderer.Dispose();
            this.surfaceRenderer.Dispose();
            this.interactorWrapper.Dispose();
            this.helper.AbortAsync();
            this.helper.Controller.shutdown();
          });

          try
          {
            finishedInTime = finishedInTime & abortTask.Wait(waitingPeriod);
          }
          catch (AggregateException)
          {
          }

          // A timeout leaves the engine possibly running, so the user gets a localized warning in
          // the event log as well as the log entry.
          if (!finishedInTime)
          {
            var localizedMessage = Localizer.Instance.GetString(
              "3Dxl_WarnFailedShutdown",
              "The arivis rendering engine did not shutdown in a timely fashion, please save your work and restart ZEN to fully terminate the 3D renderer.");
            Log.Warn("The arivis rendering engine did not shutdown in a timely fashion");
            LocalEventLog.Instance.Add(new UserInformation(UserInformationType.Warning, localizedMessage));
          }
        }

        // Progress jobs are removed whether or not this is a disposing call. Any failure here is
        // ignored so that IsDisposed is still set.
        try
        {
          lock (this.jobLock)
          {
            if (this.currentTimepointProgressJob != null)
            {
              ApplicationJobManager.Instance.Remove(this.currentTimepointProgressJob);
            }

            if (this.prefetchingProgressJob != null)
            {
              ApplicationJobManager.Instance.Remove(this.prefetchingProgressJob);
            }
          }
        }
        catch
        {
        }

        this.IsDisposed = true;
      }

      DiverseExtensions.DebugExit(Log);
    }

    private void Init(System.Drawing.Size? maxRenderResolution)
    {
      DiverseExtensions.DebugEntry(Log);

      this.VerifyAccess();

      // Starts in MaximumIntensity mode with interleaved raycasting and up to 10 accumulation
      // passes.
      this.helper.Model.RenderSettings.RenderMode = arivis.eve.RenderMode.MaximumIntensity;

      // RB 80225
      this.helper.Model.RenderSettings.UI.EnableMomentumMode = false;

      // RB 80205, 80209
      this.helper.Model.RenderSettings.SceneGeometrySettings.ShowGeometry = true;
      this.helper.Model.RenderSettings.SceneGeometrySettings.ClipGeometry = true;

      // RB 77847
      this.helper.Model.RenderSettings.UI.RenderOrientationCrossOnAxes = true;
      this.helper.Model.RenderSettings.UseInterleavedRaycasting = true;

      this.helper.Model.RenderSettings.MaxAccumulationCount = 10;

      // To fix broken UI behavior (like not scrolling zoom center on first redraw (RB#76327))
      this.helper.Model.RenderSettings.UI.PanningUpdatesCoR = false;
      this.helper.Model.RenderSettings.UI.RotationUpdatesCoR = false;
      this.helper.Model.RenderSettings.UI.UseLookatMode = false;
      this.helper.Model.RenderSettings.UI.UseOrientationMarker = false;
      this.helper.Model.RenderSettings.SceneGeometrySettings.LevelsOfTranslucency = 5;
      this.helper.Model.RenderSettings.PerformanceSettings.MaxRenderResolution = maxRenderResolution;
      // This rotation interactor is replaced by the interactor wrapper further down, so the
      // wrapper is what the controller finally uses.
      this.helper.Controller.ActiveInteractor = this.helper.Model.Interactors.RotationInteractor;

      // The measurables collection must exist before the two measurable interactors, because both
      // receive it in their constructors.
      this.measurablesCollection = new MeasurableCollection(this.helper.Model);

      this.createMeasurableInteractor = new CreateMeasurableInteractor(this.helper.Model, this.helper.Controller, this.measurablesCollection);
      this.createMeasurableInteractor.MeasurableCreationCompleted += this.CreateMeasurableInteractorMeasurableCreationCompleted;

      this.editMeasurableInteractor = new EditMeasurableInteractor(this.helper.Model, this.helper.Controller, this.measurablesCollection);

      // Any change to the collection aborts a measurable that is being created.
      this.measurablesCollection.CollectionChanged += (s, e) =>
      {
        // Abort measurable creation
        this.createMeasurableInteractor.Abort();
      };

      // The rainbow template must be ready before BuildRainbowLegend, because that method ends in
      // UpdateDepthCodingState.
      this.baseRainbowItf = new EveIntensityTransferFunction();
      this.baseRainbowItf.LowerThreshold = 0;
      this.baseRainbowItf.Maximum = 1;
      this.baseRainbowItf.Ramp = 1;
      this.baseRainbowItf.BuildRainbowItf();

      this.BuildRainbowLegend();

      ////////////////// Slice Clipping /////////////////
      this.helper.Model.RenderSettings.Slice1.SliceColor = new Color3(0, 0, 1);
      this.helper.Model.RenderSettings.Slice1.setOriginalSliceOrientation(SliceOrientation.XYPlane); // RB#80485 (inits normal vector (dependent of camera position=
      this.helper.Model.RenderSettings.Slice1.FirstRotationAxis = new Vector3(1, 0, 0); // RB#80486
      this.helper.Model.RenderSettings.Slice1.SecondRotationAxis = new Vector3(0, 1, 0); // RB#80486
      this.helper.Model.RenderSettings.Slice1.AutomaticallyRecenterSlice = false;

      this.helper.Model.RenderSettings.Slice1.ValidateSlice = false;
      this.helper.Model.RenderSettings.Slice2.SliceColor = new Color3(0, 1, 0);
      this.helper.Model.RenderSettings.Slice2.setOriginalSliceOrientation(SliceOrientation.XZPlane); // RB#80485 (inits normal vector (dependent of camera position=
      this.helper.Model.RenderSettings.Slice2.FirstRotationAxis = new Vector3(1, 0, 0); // RB#80486
      this.helper.Model.RenderSettings.Slice2.SecondRotationAxis = new Vector3(0, 0, 1); // RB#80486
      this.helper.Model.RenderSettings.Slice2.AutomaticallyRecenterSlice = false;
      this.helper.Model.RenderSettings.Slice2.ValidateSlice = false;
      this.helper.Model.RenderSettings.Slice3.SliceColor = new Color3(1, 0, 0);
      this.helper.Model.RenderSettings.Slice3.setOriginalSliceOrientation(SliceOrientation.YZPlane); // RB#80485 (inits normal vector (dependent of camera position=
      this.helper.Model.RenderSettings.Slice3.FirstRotationAxis = new Vector3(0, 1, 0); // RB#80486
      this.helper.Model.RenderSettings.Slice3.SecondRotationAxis = new Vector3(0, 0, 1); // RB#80486
      this.helper.Model.RenderSettings.Slice3.AutomaticallyRecenterSlice = false;

      this.helper.Model.RenderSettings.Slice3.ValidateSlice = false;
      this.helper.Model.RenderSettings.UI.LabelForeColor = System.Drawing.Color.LightGray;

      this.helper.Model.RenderSettings.UI.LabelBackColor = System.Drawing.Color.DarkGreen;
      this.helper.Model.RenderSettings.UI.MeasureBoxMainColor = System.Drawing.Color.LightGray; // default: DarkGray;
      this.helper.Model.RenderSettings.UI.MeasureBoxGridColor = System.Drawing.Color.LightGray; // default: DarkGray;

      this.helper.Model.RenderSettings.UI.RenderFontBordered = false;

      this.helper.Model.RenderSettings.UI.UseColoredAxisLabels = false;

      // The wrapper becomes the controller's interactor. MouseMode later swaps only the wrapper's
      // ActiveInteractor.
      this.interactorWrapper = new InteractorWrapper(this.helper.Controller, this.helper.Model);
      this.helper.Controller.ActiveInteractor = this.interactorWrapper;

      // RB-13035 Macic VRR quality number settings
      this.helper.Model.RenderSettings.DataSettings.DataQuality = DataQualitySetting.Custom;
      // Uses the same mapping as the Precision setter, applied to the initial precision of 5.
      this.helper.Model.RenderSettings.DataSettings.CustomQualityMB = VolumeRenderingQualityMapping.GetMappedQuality(this.currentPrecision) / 1024;

      // RB 80211
      this.helper.Model.RenderSettings.UI.ShowPrimaryProgress = false;
      this.helper.Model.RenderSettings.UI.ShowSecondaryProgress = false;
      // Engine progress reaches OnModelProgressChanged, which turns it into application progress
      // jobs.
      this.helper.Model.ProgressChanged += this.OnModelProgressChanged;

      // RB 80488
      var brandingImage = Resources.powered_by;
      var logoImage = UIImage.FromBitmap(brandingImage);
      this.BrandingImageId = logoImage.Id;
      logoImage.CenterOnX = false;
      logoImage.CenterOnY = false;
      // For example, a logo of 100 × 40 pixels gets a CenterPosition of (-110, 50). Neither axis
      // is centred.
      logoImage.CenterPosition = new System.Drawing.Point(-1 * (brandingImage.Width + 10), brandingImage.Height + 10);
      logoImage.Visible = true;
      this.helper.Model.RenderSettings.UI.addUIElement(logoImage);

      // The logo is set visible again through the element the engine returns for the id.
      var logoImageInRenderer = this.helper.Model.RenderSettings.UI.getUIElementById(this.BrandingImageId);
      logoImageInRenderer.Visible = true;

      this.helper.Model.RenderSettings.MaxRayCountWithoutScissoring = MaxRayCountWithoutScissoring;
      DiverseExtensions.DebugExit(Log);
    }

    private void MakeSpace()
    {
      // Without an image this does nothing. It is called only after deactivation, once no series
      // rendering is running.
      this.Image?.CreateAccessor().MakeSpace(0);
    }

    private void OnModelProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // Loading counts as started when the stored percentage is 0 and the new fraction lies
      // strictly between 0 and 1. For example, a first report of 0.3 creates the job and stores
      // 30. A jump straight from 0 to 1 creates no job.
      var startCurrentTimePointLoadingProgress = this.currentTimepointLoadingProgress == 0 && (e.Progress > 0f && e.Progress < 1f);
      var startPrefetchingLoadingProgress = this.prefetchLoadingProgress == 0 && (e.ProgressPrefetch > 0f && e.ProgressPrefetch < 1f);
      // When both kinds of loading start in the same report, both jobs are created now.
      if (startCurrentTimePointLoadingProgress)
      {
        this.OnCurrentTimepointLoadingStarted(this, EventArgs.Empty);
      }

      if (startPrefetchingLoadingProgress)
      {
        this.OnPrefetchingStarted(this, EventArgs.Empty);
      }

      this.currentTimepointLoadingProgress = e.Progress * 100;
      this.prefetchLoadingProgress = e.ProgressPrefetch * 100;
      // A fraction of 1 gives 100, which removes the job and resets the stored percentage to 0,
      // ready for the next start.
      var completeTimePointReached = this.currentTimepointLoadingProgress >= 100;
      var completePrefetchingReached = this.prefetchLoadingProgress >= 100;

      if (completeTimePointReached)
      {
        this.OnCurrentTimepointLoadingCompleted(this, EventArgs.Empty);
      }
      else
      {
        // While loading is still running, the job is only asked to refresh itself from the stored
        // percentage.
        this.currentTimepointProgressJob?.Update();
      }

      if (completePrefetchingReached)
      {
        this.OnPrefetchingCompleted(this, EventArgs.Empty);
      }
      else
      {
        this.prefetchingProgressJob?.Update();
      }
    }

    private void OnPrefetchingCompleted(object sender, EventArgs e)
    {
      // The job is removed under the lock, because Dispose and PauseLoading may touch the same
      // field.
      lock (this.jobLock)
      {
        if (this.prefetchingProgressJob != null)
        {
          Log.DebugFormat("OnPrefetchingCompleted(): {0} {1}", this, this.prefetchingProgressJob);
          ApplicationJobManager.Instance.Remove(this.prefetchingProgressJob);
          this.prefetchingProgressJob = null;
        }
      }

      this.prefetchLoadingProgress = 0;
    }

    private void OnCurrentTimepointLoadingCompleted(object sender, EventArgs e)
    {
      lock (this.jobLock)
      {
        if (this.currentTimepointProgressJob != null)
        {
          Log.DebugFormat("OnCurrentTimepointLoadingCompleted(): {0} {1}", this, this.currentTimepointProgressJob);
          ApplicationJobManager.Instance.Remove(this.currentTimepointProgressJob);
          this.currentTimepointProgressJob = null;
        }
      }

      // The reset to 0 is what allows the next progress report to start a new job.
      this.currentTimepointLoadingProgress = 0;
    }

    private void OnPrefetchingStarted(object sender, EventArgs e)
    {
      // Any job left over from a run that never completed is removed first, so only one prefetch
      // job is ever registered.
      lock (this.jobLock)
      {
        if (this.prefetchingProgressJob != null)
        {
          ApplicationJobManager.Instance.Remove(this.prefetchingProgressJob);
          this.prefetchingProgressJob = null;
        }
      }

      this.prefetchLoadingProgress = 0;

      // The job reads its progress through the closure, so the prefetch job always shows the
      // current value of this field.
      var progressJob = ProgressJob.Create(() => this.prefetchLoadingProgress, () => null);
      progressJob.Message = Localizer.Instance.GetString("3Dxl_Prefetching_ProgressMessage", "Prefetching Data...");
      progressJob.Name = Localizer.Instance.GetString("3Dxl_Prefetching_ProgressTitle", "Data Prefetching");
      lock (this.jobLock)
      {
        this.prefetchingProgressJob = progressJob;
        Log.DebugFormat("OnPrefetchingStarted(): {0} {1}", this, this.prefetchingProgressJob);
        ApplicationJobManager.Instance.Add(this.prefetchingProgressJob);
        this.prefetchingProgressJob.Update();
      }
    }

    private void OnCurrentTimepointLoadingStarted(object sender, EventArgs e)
    {
      lock (this.jobLock)
      {
        if (this.currentTimepointProgressJob != null)
        {
          ApplicationJobManager.Instance.Remove(this.currentTimepointProgressJob);
          this.currentTimepointProgressJob = null;
        }
      }

      this.currentTimepointLoadingProgress = 0;

      // This uses the same pattern as prefetching. The job reports this field's current value each
      // time it updates.
      var progressJob = ProgressJob.Create(() => this.currentTimepointLoadingProgress, () => null);
      progressJob.Message = Localizer.Instance.GetString("3Dxl_DataLoading_ProgressMessage", "Loading Data...");
      progressJob.Name = Localizer.Instance.GetString("3Dxl_DataLoading_ProgressTitle", "Data Loading");
      lock (this.jobLock)
      {
        this.currentTimepointProgressJob = progressJob;
        Log.DebugFormat("OnModelDataLoadingStarted(): {0} {1}", this, this.currentTimepointProgressJob);
        ApplicationJobManager.Instance.Add(this.currentTimepointProgressJob);
        this.currentTimepointProgressJob.Update();
      }
    }

    private void OnEveModelChanged(object sender, arivis.eve.model.EveModelChangedEventArgs e)
    {
      if (e.HasChange(EveModelChanges.CameraSettingsChanged))
      {
        // The cached camera is written directly, not through the Camera setter, so changes that
        // start in the engine are not sent back to it.
        var newCameraProperties = this.helper.Model.RenderSettings.Camera.getCameraProperties();
        this.camera = newCameraProperties.ToCamera();
      }

      // RenderPropertyChanged is raised for every model change. ClipPlaneChanged is raised only
      // for geometry changes.
      this.OnInternalRenderPropertyChanged();

      if (e.HasChange(EveModelChanges.GeometryData))
      {
        this.OnClipPlaneInternallyChanged();
      }
    }

    private void OnClipPlaneInternallyChanged()
    {
      this.RaiseEvent(this.ClipPlaneChanged);
    }

    private void OnInternalRenderPropertyChanged()
    {
      this.RaiseEvent(this.RenderPropertyChanged);
    }

    private void RaiseChannelVisibilityChanged(int turnMeOff)
    {
      // The index passed on is a model channel index that was hidden to stay within
      // MaxNumberOfVolumeChannels.
      if (this.ChannelVisibilityChanged != null)
      {
        this.ChannelVisibilityChanged(this, new ChannelVisibilityChangedEventArgs(turnMeOff));
      }
    }

    private void RaiseEvent(EventHandler handler)
    {
      // The handler is captured when RaiseEvent is called. On the owning thread it runs at once,
      // and from any other thread it is posted asynchronously to the dispatcher.
      Action eventAction = () =>
      {
        if (handler != null)
        {
          handler(this, EventArgs.Empty);
        }
      };
      if (this.Dispatcher.CheckAccess())
      {
        eventAction();
      }
      else
      {
        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, eventAction);
      }
    }

    private void ReloadDataNow()
    {
      this.VerifyAccess();

      if (this.isReloadPending && !this.IsDisposed)
      {
        // Online rendering is suspended for the whole reload and resumed on both exit paths. The
        // early return resumes it with false.
        this.helper.Model.Controller.SuspendOnlineRendering();
        this.isReloadPending = false;
        var reader = this.Reader;
        if (reader != null)
        {
          Log.Debug("ReloadDataNow(): Reloading data...");

          // When the model already has channels, a bookmark saves the render settings and is
          // applied again after loading, so user settings survive the reload.
          var keepBookmark = this.helper.Model.RenderSettings.Channels != null && this.helper.Model.RenderSettings.Channels.Count > 0;
          EveBookmark bookmark = null;
          if (keepBookmark)
          {
            bookmark = EveBookmark.CreateBookmarkFromModel(this.helper.Model.RenderSettings);
          }

          reader.ChangeBounds(this.Image.Bounds);
          if (this.FollowAcquisition && this.Image.ImageState.HasFlag("AcquisitionRunning"))
          {
            // Follows the newest time point. For example, StartT 0 and SizeT 5 give 4. With
            // update-on-complete-frame this becomes 3, the last complete frame. Frame 0 is never
            // stepped back.
            var newCurrentTimePoint = (this.Bounds.StartT + this.Bounds.SizeT) - 1;
            if (newCurrentTimePoint > 0 && this.FollowAcquisitionUpdateOnCompleteFrame)
            {
              newCurrentTimePoint = newCurrentTimePoint - 1;
              // The same complete frame is not loaded twice. Returning here also skips the surface
              // recalculation and the reset of measurables.
              if (this.lastLiveModeFrameLoaded.HasValue && this.lastLiveModeFrameLoaded.Value == newCurrentTimePoint)
              {
                this.helper.Model.Controller.ResumeOnlineRendering(false);
                return;
              }
            }

            this.lastLiveModeFrameLoaded = newCurrentTimePoint;
            this.helper.LoadData(reader, newCurrentTimePoint, true);
          }
          else
          {
            this.lastLiveModeFrameLoaded = null;
            this.helper.LoadData(reader, this.Bounds.StartT, false);
          }

          if (bookmark != null)
          {
            EveBookmark.ApplyBookmarkToModel(this.helper.Model.RenderSettings, bookmark);
          }

          this.BuildRainbowLegend();
        }

        // Loading starts again inside LoadData, so surface mode has to pause it once more after
        // each reload.
        if (this.renderMode == Render3dMode.SurfaceRendering)
        {
          this.PauseLoading();
        }

        this.surfaceRenderer.RecalculateAllSurfaces();

        // Measurables are reset and surfaces recalculated even when there is no reader.
        this.measurablesCollection.ResetCollection();
        this.helper.Model.Controller.ResumeOnlineRendering(true);
      }
    }

    private void SetChannelOnOff(Channel c, int channel, bool isSelected)
    {
      // Setting only Channels.Visible isn't sufficient to turn off a channel if its surface is shown.
      // Thus, after activating/deactivating the channel, we need to validate the full UI state.
      c.IsActive = isSelected;
      this.UpdateVolumeDataVisibility(channel, c);
      this.surfaceRenderer.UpdateSurfaces(false);
      // Both the data and UI flags are raised, so the volume and the surface state redraw
      // together.
      this.helper.Model.RaiseModelChanges(EveModelChanges.DataSettingChanged | EveModelChanges.UISettingsChanged);
    }

    private void UpdateAtfAfterRenderModeChange()
    {
      var changedIsMipAtf = this.helper.Model.RenderSettings.RenderMode == arivis.eve.RenderMode.MaximumIntensity;
      if (changedIsMipAtf != this.isMipAtf)
      {
        // The index here is the position in the channels list, which BuildAtfForChannel treats as
        // the model channel index.
        for (var channelIndex = 0; channelIndex < this.channels.Count; channelIndex++)
        {
          var channel = this.channels[channelIndex];
          var depthcodingMipRamp = CalculateMipDepthcodingRamp(channel.DataMapping);
          BuildAtfForChannel(this.helper.Model, channelIndex, channel.TransparencyThreshold, channel.TransparencyRamp, channel.TransparencyMaximum, depthcodingMipRamp);
        }
      }

      this.isMipAtf = changedIsMipAtf;
    }

    private void UpdateVolumeDataVisibilities()
    {
      // Nothing is applied while inactive or in surface mode. Activating again and changing the
      // render mode both call this method.
      if (!this.IsActive || this.RenderMode == Render3dMode.SurfaceRendering)
      {
        return;
      }

      var channelCount = this.channels.Count;
      var visibleVolumeChannels = new List<int>(channelCount);
      var ignoreMixedMode = this.renderMode != Render3dMode.Mixed;
      for (var i = 0; i < channelCount; i++)
      {
        var channel = this.channels[i];
        // Outside Mixed mode an active channel is always a candidate. In Mixed mode its
        // VolumeDataVisibleInMixed flag must also be set.
        var isVisible = channel.IsActive && (ignoreMixedMode || channel.VolumeDataVisibleInMixed);

        if (isVisible)
        {
          visibleVolumeChannels.Add(i);
        }
        else
        {
          this.helper.Model.RenderSettings.Channels[i].Visible = false;
        }
      }

      // Candidates are in ascending index order, and the loop hides those past the limit from the
      // top down. For example, with 10 active channels, indices 9 and 8 are hidden and reported,
      // and 0 to 7 stay visible.
      var j = visibleVolumeChannels.Count - 1;
      for (; j >= MaxNumberOfVolumeChannels; j--)
      {
        var turnOffChannel = visibleVolumeChannels[j];
        this.helper.Model.RenderSettings.Channels[turnOffChannel].Visible = false;
        this.RaiseChannelVisibilityChanged(turnOffChannel);
      }

      // This continues with the j left by the first loop, so only the first
      // MaxNumberOfVolumeChannels candidates are made visible.
      for (; j >= 0; j--)
      {
        var turnOnChannel = visibleVolumeChannels[j];
        this.helper.Model.RenderSettings.Channels[turnOnChannel].Visible = true;
      }

      this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);
    }

    private void UpdateVolumeDataVisibility(int channelIndex, Channel channel)
    {
      if (!this.IsActive || this.RenderMode == Render3dMode.SurfaceRendering)
      {
        return;
      }

      var makeVisible = channel.IsActive && (this.renderMode != Render3dMode.Mixed || channel.VolumeDataVisibleInMixed);

      // The limit is checked only when a hidden channel is being turned on and the model has more
      // channels than the limit.
      if (makeVisible && this.helper.Model.RenderSettings.Channels.Count > MaxNumberOfVolumeChannels && !this.helper.Model.RenderSettings.Channels[channelIndex].Visible)
      {
        const int NewMax = MaxNumberOfVolumeChannels + 1;

        // remember which channels are visible, because state is to be replicated after changing the renderer mode
        var visibleChannelIndices = new List<int>(NewMax + 1);

        for (var i = 0; i < this.helper.Model.RenderSettings.Channels.Count; i++)
        {
          if (this.helper.Model.RenderSettings.Channels[i].Visible)
          {
            visibleChannelIndices.Add(i);
          }
        }

        // If exactly MaxNumberOfVolumeChannels channels are visible, the lowest-index one is
        // hidden. For example, with 0 to 7 visible and channel 9 turned on, channel 0 is hidden
        // and reported, and channel 9 becomes visible.
        if (visibleChannelIndices.Count == NewMax - 1)
        {
          Log.Debug(string.Format("ArivisRenderer:{4} reached maximum number of volume channels ({2}): {0} + {1}\n\tTurn off {3}", string.Join(",", visibleChannelIndices), channelIndex, MaxNumberOfVolumeChannels, visibleChannelIndices[0], this));

          this.helper.Model.RenderSettings.Channels[visibleChannelIndices[0]].Visible = false;

          // You must inform ZEN about the change in the number of visible channels.
          // If ArivisRenderer turns off channels because the max. number of channels is reached,
          // the channel's visibility properties are not updated, so you can't reenable the channel.
          this.RaiseChannelVisibilityChanged(visibleChannelIndices[0]);
        }
      }

      this.helper.Model.RenderSettings.Channels[channelIndex].Visible = makeVisible;
      this.helper.Model.RaiseModelChanges(EveModelChanges.DataSettingChanged | EveModelChanges.UISettingsChanged);
    }

    private bool UsesItfForDataMapping(int channel)
    {
      // Without an image, no channel counts as 8-bit, so mapping changes fall through to a reload
      // request.
      if (this.Image == null)
      {
        return false;
      }

      var accessor = this.Image.CreateAccessor(this.ImageBounds);
      // The accessor is narrowed to this one channel, so channels with mixed pixel types are
      // judged one at a time.
      accessor = accessor.CreateAccessor(new SubsetBounds { StartC = channel, SizeC = 1 });
      return accessor.PixelType.GetComponentBitCount() == 8;
    }

    private void BuildItfForChannel(int channel, Color color, DataMapping dataMapping)
    {
      if (channel >= this.helper.Model.RenderSettings.Channels.Count)
      {
        return;
      }

      var itf = (EveIntensityTransferFunction)this.helper.Model.RenderSettings.Channels[channel].ITF;
      var itfOverride = (EveIntensityTransferFunction)this.helper.Model.RenderSettings.Channels[channel].ITFOverride;
      var isMappingDataDependent = this.UsesItfForDataMapping(channel);

      // Null ITFs are skipped. Both the main ITF and the override are built the same way, with the
      // data mapping only for 8-bit channels.
      foreach (var itfToBuild in new[] { itf, itfOverride }.WhereNotNull())
      {
        if (isMappingDataDependent)
        {
          itfToBuild.BuildItf(color, dataMapping);
        }
        else
        {
          itfToBuild.BuildItf(color);
        }
      }

      this.helper.Model.RaiseModelChanges(EveModelChanges.DataSettingsChanged | EveModelChanges.UISettingsChanged);
    }

    private void BuildRainbowLegend()
    {
      // The old legend elements are removed first, so repeated reloads do not pile up overlays in
      // the engine UI.
      if (this.rainbowLegendDark != null)
      {
        this.helper.Model.RenderSettings.UI.removeUIElement(this.rainbowLegendDark);
        this.rainbowLegendDark = null;
      }

      if (this.rainbowLegendBright != null)
      {
        this.helper.Model.RenderSettings.UI.removeUIElement(this.rainbowLegendBright);
        this.rainbowLegendBright = null;
      }

      var sizeZ = this.helper.Model.RenderSettings.DimensionUM_Z;
      var zDimensionInMicroMeters = DistanceUnitItem.FromMicrometers(sizeZ);

      zDimensionInMicroMeters.DefaultUnitFormat = zDimensionInMicroMeters.SuggestedUnitFormat;
      var zDimensionInBestReadableUnit = zDimensionInMicroMeters.FormattedValue;
      // The two overlays differ only in text colour: dark grey for light backgrounds and light
      // grey for dark ones. Both show the volume's Z extent in its suggested unit, at a width of
      // 500.
      var rainbowDarkImage = arivis.eve.support.Utilities.CreateRainbowInfoOverlay((float)zDimensionInBestReadableUnit.Value, 500, zDimensionInBestReadableUnit.UnitText, System.Drawing.Color.FromArgb(255, 60, 60, 60));
      var rainbowLightImage = arivis.eve.support.Utilities.CreateRainbowInfoOverlay((float)zDimensionInBestReadableUnit.Value, 500, zDimensionInBestReadableUnit.UnitText, System.Drawing.Color.LightGray);
      this.rainbowLegendDark = UIImage.FromBitmap(rainbowDarkImage);
      this.helper.Model.RenderSettings.UI.addUIElement(this.rainbowLegendDark);
      this.rainbowLegendDark.CenterOnX = true;
      this.rainbowLegendDark.CenterPosition = new System.Drawing.Point(0, 20);
      this.rainbowLegendDark.Visible = false;

      this.rainbowLegendBright = UIImage.FromBitmap(rainbowLightImage);
      this.helper.Model.RenderSettings.UI.addUIElement(this.rainbowLegendBright);
      this.rainbowLegendBright.CenterOnX = true;
      this.rainbowLegendBright.CenterPosition = new System.Drawing.Point(0, 20);
      this.rainbowLegendBright.Visible = false;

      // The bright legend becomes active here. Both legends start hidden, and
      // UpdateDepthCodingState shows the active one when depth coding is on.
      this.activeRainbowLegend = this.rainbowLegendBright;
      this.UpdateDepthCodingState();
    }

    private void PauseLoading(bool force = false)
    {
      DiverseExtensions.DebugEntry(Log);

      // Unless forced, loading continues while a clipping plane is active. The job references are
      // kept, so ResumeLoading can register them again.
      if (force || !this.IsClippingPlaneActive)
      {
        lock (this.jobLock)
        {
          if (this.currentTimepointProgressJob != null)
          {
            ApplicationJobManager.Instance.Remove(this.currentTimepointProgressJob);
          }

          if (this.prefetchingProgressJob != null)
          {
            ApplicationJobManager.Instance.Remove(this.prefetchingProgressJob);
          }
        }

        this.helper.Controller.pauseDataloading();
      }

      // UISettingsChanged is raised even when the pause was skipped.
      this.helper.Model.RaiseModelChanges(EveModelChanges.UISettingsChanged);

      DiverseExtensions.DebugExit(Log);
    }

    private void ResumeLoading()
    {
      DiverseExtensions.DebugEntry(Log);

      // Jobs that PauseLoading removed are added again, so their progress continues where it left
      // off.
      lock (this.jobLock)
      {
        if (this.currentTimepointProgressJob != null)
        {
          ApplicationJobManager.Instance.Add(this.currentTimepointProgressJob);
        }

        if (this.prefetchingProgressJob != null)
        {
          ApplicationJobManager.Instance.Add(this.prefetchingProgressJob);
        }
      }

      this.helper.Controller.resumeDataloading();
      DiverseExtensions.DebugExit(Log);
    }

    private void UpdateDepthCodingState()
    {
      if (this.isDepthCodingActive)
      {
        // Each model channel gets its own copy of the rainbow template. The copy takes the
        // threshold and data mapping from the channel's ITF and the ramp from the matching entry
        // in the channels list, which is indexed by the same position.
        for (int ch = 0; ch < this.helper.Model.RenderSettings.Channels.Count; ch++)
        {
          var channel = this.helper.Model.RenderSettings.Channels[ch];
          var itf = (EveIntensityTransferFunction)channel.ITF;
          var rainbowItf = (EveIntensityTransferFunction)((IntensityTransferFunction)baseRainbowItf).getDeepCopy();
          rainbowItf.LowerThreshold = itf.LowerThreshold;
          rainbowItf.DataMapping = itf.DataMapping;
          rainbowItf.Ramp = (float)CalculateMipDepthcodingRamp(this.channels[ch].DataMapping); // see RB#80136
          rainbowItf.BuildAtf();
          channel.ITFOverride = rainbowItf;
          channel.CtfMapping = CtfMapping.ITFOverride;
        }

        // Switching the override ITF and RGB maximum projection on and off together keeps the
        // rainbow colouring and the legend in step.
        this.helper.Model.RenderSettings.UseOverrideItf = true;
        this.helper.Model.RenderSettings.EnableRgbMaximumProjection = true;
        this.activeRainbowLegend.Visible = true;
      }
      else
      {
        this.helper.Model.RenderSettings.UseOverrideItf = false;
        this.helper.Model.RenderSettings.EnableRgbMaximumProjection = false;
        this.activeRainbowLegend.Visible = false;

        foreach (var channel in this.helper.Model.RenderSettings.Channels)
        {
          // Turning depth coding off returns every channel to ColorAndTransparency mapping. The
          // override ITFs are left in place.
          channel.CtfMapping = CtfMapping.ColorAndTransparency;
        }
      }

      this.helper.Model.RaiseModelChanges(EveModelChanges.DataSettingsChanged | EveModelChanges.UISettingsChanged);
    }

    private bool GetIsXyzRightHanded(ImageDocument image)
    {
      // Starts from the image's own handedness and flips it when the Z axis is inverted.
      var isXyzRightHanded = image.IsXyzRightHanded();
      if (this.IsZAxisInverted)
      {
        // RB 73496: a z-inverted document is treated the same way as a left handed document by Eve, because of flipped normal vectors
        isXyzRightHanded = !isXyzRightHanded;
      }

      return isXyzRightHanded;
    }

    private ISeriesPreview MakeSeriesPreview()
    {
      var preview = new CalneraSeriesPreview();
      preview.PreviewStarting += (sender, args) =>
      {
        // Only interactive previews bracket an interactive operation on the model. The stopping
        // handler closes what the starting handler opened.
        if (args.IsPreviewInInteractiveMode)
        {
          this.EveRenderer.Model.StartInteractiveOperation();
        }
      };

      preview.PreviewStopping += (sender, args) =>
      {
        if (args.IsPreviewInInteractiveMode)
        {
          this.EveRenderer.Model.EndInteractiveOperation();
        }
      };

      return preview;
    }
  }
}
