// Stand-in for the host application's 3D view model and render settings
// (Zenlelio.Micro.Imaging3D.ViewModels). They tell their listeners of every change. WPF-typed values
// are kept in plain fields, so the classes still load where WPF is missing.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.View;
using Zenlelio.Micro.Imaging.ViewModels;
using Zenlelio.Micro.Processing.GUI.Interactor;

namespace Zenlelio.Micro.Imaging3D.ViewModels
{
    /// <summary>
    /// How the volume is drawn; Mip and Surface are other names of MIP and SurfaceRendering.
    /// </summary>
    public enum Render3dMode
    {
        MIP,
        Mip = MIP,
        MIPDepthCoding,
        Min_Int,
        Max_Int,
        Brightest,
        Iso_Surface,
        Iso_Volume,
        SurfaceRendering,
        Surface = SurfaceRendering,
        Mixed
    }

    public enum Render3dClipPlaneStyle
    {
        Screen,
        XRay_Color,
        XRay_Gray,
        Shaded_Color,
        Shaded_Gray,
        CrossSection,
        Intersection,
        Outline,
        Translucent
    }

    public enum ImagePlane
    {
        XY,
        XZ,
        YZ,
        Coronal = XZ,
        Sagittal = YZ
    }

    public enum Render3dScaleBar
    {
        Hidden,
        Outside,
        Inside
    }

    public enum Render3dStereoMode
    {
        RedGreen,
        RedCyan
    }

    public partial class Image3dViewModel : ImageViewModel
    {
        private Render3dSettings renderSettings = new Render3dSettings();
        private object data;
        private SubsetBounds imageAccessorBounds;
        private Scaling scaling;
        private ViewOperationModes operationMode;
        private Render3dMeasurableCollection measurements = new Render3dMeasurableCollection();

        public Render3dSettings RenderSettings { get => this.renderSettings; set => this.Set(ref this.renderSettings, value); }

        /// <summary>
        /// The document shown, an image document for the 3D view.
        /// </summary>
        public object Data { get => this.data; set => this.Set(ref this.data, value); }

        public SubsetBounds ImageAccessorBounds { get => this.imageAccessorBounds; set => this.Set(ref this.imageAccessorBounds, value); }

        public Scaling Scaling { get => this.scaling; set => this.Set(ref this.scaling, value); }

        public ViewOperationModes OperationMode { get => this.operationMode; set => this.Set(ref this.operationMode, value); }

        public Render3dMeasurableCollection Measurements { get => this.measurements; set => this.Set(ref this.measurements, value); }

        /// <summary>
        /// What the viewer's snapshot command is given: the size wanted (none for the view's own),
        /// and the token to stop it; the command sets the task that makes the snapshot.
        /// </summary>
        public class StartNewSnapshotCommandParameters
        {
            public Size? FixedResolution { get; set; }

            public CancellationToken CancellationToken { get; set; }

            public Task<ImageDocument> SnapshotTask { get; set; }
        }
    }

    public partial class Render3dSettings : BindableObject
    {
        private object background;
        private Render3dCamera camera = new Render3dCamera();
        private Render3dProjection projection = new Render3dProjection();
        private Render3dClippingCollection clipping = new Render3dClippingCollection();
        private Render3dAxisStyle axisStyle = new Render3dAxisStyle();
        private Render3dLighting lighting = new Render3dLighting();
        private Render3dMode selectedRenderMode;
        private Render3dChannelSettingCollection channelSettings = new Render3dChannelSettingCollection();
        private SubsetBounds bounds;
        private Render3dMeasurementTool measurementTool;
        private int precision = 5;
        private bool isDepthCodingEnabled;
        private Render3dScaleBar depthCodingScaleBar;
        private double backgroundDistance;
        private bool isShadowVisible;
        private bool isAutoRotate;
        private double surfaceRoughness;
        private Render3dRendererConfiguration rendererConfiguration = new Render3dRendererConfiguration();

        public Render3dCamera Camera { get => this.camera; set => this.Set(ref this.camera, value); }

        public Render3dProjection Projection { get => this.projection; set => this.Set(ref this.projection, value); }

        public Render3dClippingCollection Clipping { get => this.clipping; set => this.Set(ref this.clipping, value); }

        public Render3dAxisStyle AxisStyle { get => this.axisStyle; set => this.Set(ref this.axisStyle, value); }

        public Render3dLighting Lighting { get => this.lighting; set => this.Set(ref this.lighting, value); }

        public Render3dMode SelectedRenderMode { get => this.selectedRenderMode; set => this.Set(ref this.selectedRenderMode, value); }

        public Render3dChannelSettingCollection ChannelSettings { get => this.channelSettings; set => this.Set(ref this.channelSettings, value); }

        public SubsetBounds Bounds { get => this.bounds; set => this.Set(ref this.bounds, value); }

        public Render3dMeasurementTool MeasurementTool { get => this.measurementTool; set => this.Set(ref this.measurementTool, value); }

        public int Precision { get => this.precision; set => this.Set(ref this.precision, value); }

        public bool IsDepthCodingEnabled { get => this.isDepthCodingEnabled; set => this.Set(ref this.isDepthCodingEnabled, value); }

        public Render3dScaleBar DepthCodingScaleBar { get => this.depthCodingScaleBar; set => this.Set(ref this.depthCodingScaleBar, value); }

        /// <summary>
        /// In percent.
        /// </summary>
        public double BackgroundDistance { get => this.backgroundDistance; set => this.Set(ref this.backgroundDistance, value); }

        public bool IsShadowVisible { get => this.isShadowVisible; set => this.Set(ref this.isShadowVisible, value); }

        public bool IsAutoRotate { get => this.isAutoRotate; set => this.Set(ref this.isAutoRotate, value); }

        public double SurfaceRoughness { get => this.surfaceRoughness; set => this.Set(ref this.surfaceRoughness, value); }

        public Render3dRendererConfiguration RendererConfiguration { get => this.rendererConfiguration; set => this.Set(ref this.rendererConfiguration, value); }

        public Color Background
        {
            get => this.background is Color c ? c : default(Color);
            set => this.Set(ref this.background, value);
        }
    }

    /// <summary>
    /// The view's camera; a new camera replaces the old one as a whole.
    /// </summary>
    public partial class Render3dCamera
    {
        private object position;
        private object lookAt;
        private object upDirection;
        private object rightDirection;
        private object viewDirection;
        private object rotation;

        public Point3D Position { get => this.position is Point3D p ? p : default(Point3D); set => this.position = value; }

        public Point3D LookAt { get => this.lookAt is Point3D p ? p : default(Point3D); set => this.lookAt = value; }

        public Vector3D UpDirection { get => this.upDirection is Vector3D v ? v : default(Vector3D); set => this.upDirection = value; }

        public Vector3D RightDirection { get => this.rightDirection is Vector3D v ? v : default(Vector3D); set => this.rightDirection = value; }

        public Vector3D ViewDirection { get => this.viewDirection is Vector3D v ? v : default(Vector3D); set => this.viewDirection = value; }

        public Quaternion Rotation { get => this.rotation is Quaternion q ? q : Quaternion.Identity; set => this.rotation = value; }
    }

    public partial class Render3dProjection : BindableObject
    {
        private double projectionAngle;
        private double scaleZ = 100d;
        private bool isZAxisInverted;
        private bool isStereoEnabled;
        private double stereoCameraOffset;
        private double stereoParallax;
        private Render3dStereoMode stereoMode;

        public double ProjectionAngle { get => this.projectionAngle; set => this.Set(ref this.projectionAngle, value); }

        /// <summary>
        /// The stretch of Z, in percent.
        /// </summary>
        public double ScaleZ { get => this.scaleZ; set => this.Set(ref this.scaleZ, value); }

        public bool IsZAxisInverted { get => this.isZAxisInverted; set => this.Set(ref this.isZAxisInverted, value); }

        public bool IsStereoEnabled { get => this.isStereoEnabled; set => this.Set(ref this.isStereoEnabled, value); }

        /// <summary>
        /// In percent, as the parallax.
        /// </summary>
        public double StereoCameraOffset { get => this.stereoCameraOffset; set => this.Set(ref this.stereoCameraOffset, value); }

        public double StereoParallax { get => this.stereoParallax; set => this.Set(ref this.stereoParallax, value); }

        public Render3dStereoMode StereoMode { get => this.stereoMode; set => this.Set(ref this.stereoMode, value); }
    }

    public partial class Render3dAxisStyle
    {
        public bool IsBoxVisible { get; set; }

        public bool AreAnnotatedAxesVisible { get; set; }

        public bool AreColoredAxesVisible { get; set; }
    }

    public partial class Render3dLighting
    {
        public double Azimuth { get; set; }

        public double Elongation { get; set; }

        public double Brightness { get; set; }
    }

    public partial class Render3dClipping : BindableObject
    {
        private object fill;
        private ImagePlane plane;
        private bool isEnabled;
        private bool isPositiveHalfspaceVisible;
        private bool isNegativeHalfspaceVisible;
        private bool isBorderEnabled;
        private bool isTransparencyClippingEnabled;
        private double firstRotationAngle;
        private double secondRotationAngle;
        private Render3dClipPlaneStyle style;
        private double position;

        public ImagePlane Plane { get => this.plane; set => this.Set(ref this.plane, value); }

        public bool IsEnabled { get => this.isEnabled; set => this.Set(ref this.isEnabled, value); }

        public Color Fill { get => this.fill is Color c ? c : default(Color); set => this.Set(ref this.fill, value); }

        public bool IsPositiveHalfspaceVisible { get => this.isPositiveHalfspaceVisible; set => this.Set(ref this.isPositiveHalfspaceVisible, value); }

        public bool IsNegativeHalfspaceVisible { get => this.isNegativeHalfspaceVisible; set => this.Set(ref this.isNegativeHalfspaceVisible, value); }

        public bool IsBorderEnabled { get => this.isBorderEnabled; set => this.Set(ref this.isBorderEnabled, value); }

        public bool IsTransparencyClippingEnabled { get => this.isTransparencyClippingEnabled; set => this.Set(ref this.isTransparencyClippingEnabled, value); }

        public double FirstRotationAngle { get => this.firstRotationAngle; set => this.Set(ref this.firstRotationAngle, value); }

        public double SecondRotationAngle { get => this.secondRotationAngle; set => this.Set(ref this.secondRotationAngle, value); }

        public Render3dClipPlaneStyle Style { get => this.style; set => this.Set(ref this.style, value); }

        /// <summary>
        /// In percent of the way from the centre to the volume's edge along the plane's normal.
        /// </summary>
        public double Position { get => this.position; set => this.Set(ref this.position, value); }
    }

    /// <summary>
    /// The clip planes, one for each image plane, and the clipping wedge.
    /// </summary>
    public partial class Render3dClippingCollection : ObservableCollection<Render3dClipping>
    {
        public Render3dClippingCollection()
        {
            foreach (var plane in new[] { ImagePlane.XY, ImagePlane.XZ, ImagePlane.YZ })
            {
                this.Add(new Render3dClipping { Plane = plane });
            }
        }

        public Render3dClippingWedge Wedge { get; set; } = new Render3dClippingWedge();

        public bool IsWedgeEnabled { get; set; }

        /// <summary>
        /// The first clip plane of the image plane.
        /// </summary>
        public Render3dClipping this[ImagePlane plane]
        {
            get
            {
                foreach (var clipping in this)
                {
                    if (clipping.Plane == plane)
                    {
                        return clipping;
                    }
                }

                return null;
            }
        }
    }

    /// <summary>
    /// A wedge cut out of the volume, between two angles in degrees.
    /// </summary>
    public partial class Render3dClippingWedge
    {
        public double StartAngle { get; set; }

        public double EndAngle { get; set; }

        public override string ToString()
        {
            return string.Format("Wedge {0} to {1}", this.StartAngle, this.EndAngle);
        }
    }

    /// <summary>
    /// How the renderer works while the view is moved, in percent, and where the logo shows.
    /// </summary>
    public partial class Render3dRendererConfiguration : BindableObject
    {
        private double interactiveAccuracy = 100d;
        private double interactivePrecision = 100d;
        private bool isLogoInViewer = true;

        /// <summary>
        /// Whether exported images show the logo, for every view.
        /// </summary>
        public static bool IsLogoInExport { get; set; }

        public double InteractiveAccuracy { get => this.interactiveAccuracy; set => this.Set(ref this.interactiveAccuracy, value); }

        public double InteractivePrecision { get => this.interactivePrecision; set => this.Set(ref this.interactivePrecision, value); }

        public bool IsLogoInViewer { get => this.isLogoInViewer; set => this.Set(ref this.isLogoInViewer, value); }
    }

    public partial class Render3dChannelSetting : BindableObject
    {
        private ChannelSetting channel;
        private bool isSelected = true;
        private double transparencyThreshold;
        private double transparencyRamp;
        private double transparencyMaximum = 100d;
        private double surfaceLevel;
        private bool isTransparencyVisibleInMixedMode = true;
        private bool isSurfaceVisibleInMixedMode;
        private double ambientLightIntensity;
        private double specularLightIntensity;
        private double shininess;

        /// <summary>
        /// The channel's display setting; its changes are told again as changes of Channel.
        /// </summary>
        public ChannelSetting Channel
        {
            get => this.channel;
            set
            {
                if (this.channel != null)
                {
                    this.channel.PropertyChanged -= this.OnChannelPropertyChanged;
                }

                this.Set(ref this.channel, value);
                if (value != null)
                {
                    value.PropertyChanged += this.OnChannelPropertyChanged;
                }
            }
        }

        public bool IsSelected { get => this.isSelected; set => this.Set(ref this.isSelected, value); }

        public double TransparencyThreshold { get => this.transparencyThreshold; set => this.Set(ref this.transparencyThreshold, value); }

        public double TransparencyRamp { get => this.transparencyRamp; set => this.Set(ref this.transparencyRamp, value); }

        public double TransparencyMaximum { get => this.transparencyMaximum; set => this.Set(ref this.transparencyMaximum, value); }

        public double SurfaceLevel { get => this.surfaceLevel; set => this.Set(ref this.surfaceLevel, value); }

        public bool IsTransparencyVisibleInMixedMode { get => this.isTransparencyVisibleInMixedMode; set => this.Set(ref this.isTransparencyVisibleInMixedMode, value); }

        public bool IsSurfaceVisibleInMixedMode { get => this.isSurfaceVisibleInMixedMode; set => this.Set(ref this.isSurfaceVisibleInMixedMode, value); }

        public double AmbientLightIntensity { get => this.ambientLightIntensity; set => this.Set(ref this.ambientLightIntensity, value); }

        public double SpecularLightIntensity { get => this.specularLightIntensity; set => this.Set(ref this.specularLightIntensity, value); }

        public double Shininess { get => this.shininess; set => this.Set(ref this.shininess, value); }

        private void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(new Render3dChannelPropertyChangedEventArgs(nameof(this.Channel), e));
        }
    }

    public partial class Render3dChannelSettingCollection : ObservableCollection<Render3dChannelSetting>
    {
    }
}
