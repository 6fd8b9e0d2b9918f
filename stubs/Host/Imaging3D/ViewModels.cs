// Stand-in for the host application's 3D view model and render settings
// (Zenlelio.Micro.Imaging3D.ViewModels). WPF-typed values are kept in plain fields, so the classes
// still load where WPF is missing.
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Zenlelio.Micro.Imaging.View;
using Zenlelio.Micro.Imaging.ViewModels;

namespace Zenlelio.Micro.Imaging3D.ViewModels
{
    public enum Render3dMode
    {
        MIP,
        Mip,
        MIPDepthCoding,
        Min_Int,
        Max_Int,
        Brightest,
        Iso_Surface,
        Iso_Volume,
        Surface,
        SurfaceRendering,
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

    public partial class Image3dViewModel : ImageViewModel
    {
        public Image3dViewModel()
        {
            this.CurrentViewName = "3D";
        }

        public Render3dSettings RenderSettings { get; set; } = new Render3dSettings();
    }

    public partial class Render3dSettings
    {
        private object background;

        public Render3dCamera Camera { get; set; } = new Render3dCamera();

        public Render3dProjection Projection { get; set; } = new Render3dProjection();

        public Render3dClippingCollection Clipping { get; set; } = new Render3dClippingCollection();

        public Render3dAxisStyle AxisStyle { get; set; } = new Render3dAxisStyle();

        public Render3dLighting Lighting { get; set; } = new Render3dLighting();

        public Render3dMode SelectedRenderMode { get; set; }

        public Render3dChannelSettingCollection ChannelSettings { get; set; } = new Render3dChannelSettingCollection();

        public Color Background
        {
            get => this.background is Color c ? c : default(Color);
            set => this.background = value;
        }
    }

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

    public partial class Render3dProjection
    {
        public double ProjectionAngle { get; set; }

        public double ScaleZ { get; set; } = 1d;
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

    public partial class Render3dClipping
    {
        private object fill;

        public ImagePlane Plane { get; set; }

        public bool IsEnabled { get; set; }

        public Color Fill { get => this.fill is Color c ? c : default(Color); set => this.fill = value; }

        public bool IsPositiveHalfspaceVisible { get; set; }

        public bool IsNegativeHalfspaceVisible { get; set; }

        public bool IsBorderEnabled { get; set; }

        public bool IsTransparencyClippingEnabled { get; set; }

        public double FirstRotationAngle { get; set; }

        public double SecondRotationAngle { get; set; }

        public Render3dClipPlaneStyle Style { get; set; }

        public double Position { get; set; }
    }

    public partial class Render3dClippingCollection : ObservableCollection<Render3dClipping>
    {
    }

    public partial class Render3dChannelSetting
    {
        public ChannelSetting Channel { get; set; } = new ChannelSetting();

        public bool IsSelected { get; set; } = true;

        public double TransparencyThreshold { get; set; }

        public double TransparencyRamp { get; set; }

        public double TransparencyMaximum { get; set; } = 100d;

        public double SurfaceLevel { get; set; }
    }

    public partial class Render3dChannelSettingCollection : ObservableCollection<Render3dChannelSetting>
    {
    }
}
