// Stand-in for the remote analysis application's 3D rendering types (arivis.browser.remote.interop).
using System.Runtime.Serialization;

namespace arivis.browser.remote.interop
{
    public enum RenderMode
    {
        MIP,
        Min_Int,
        Max_Int,
        Iso_Surface,
        Iso_Volume
    }

    public enum ClippingPlane
    {
        Axial,
        Coronal,
        Sagittal
    }

    public enum SliceRenderMode
    {
        Off,
        Screen,
        TransparentFixedColor,
        TransparentGray,
        ShadedFixedColor,
        ShadedGray
    }

    public enum LightMode
    {
        Intern,
        Extern
    }

    [DataContract]
    public class CameraProperties
    {
        [DataMember]
        public Vector3 Position { get; set; }

        [DataMember]
        public Vector3 LookAt { get; set; }

        [DataMember]
        public Vector3 Up { get; set; }

        [DataMember]
        public Vector3 Right { get; set; }

        [DataMember]
        public Vector3 Front { get; set; }

        [DataMember]
        public Matrix ModelTransform { get; set; }

        [DataMember]
        public Vector3 ModelCenter { get; set; }

        [DataMember]
        public float FOV { get; set; }
    }

    [DataContract]
    public class ClippingProperties
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public ClippingPlane ClippingPlane { get; set; }

        [DataMember]
        public Color3 Color { get; set; }

        [DataMember]
        public bool ClipNormal { get; set; }

        [DataMember]
        public bool ClipCounterNormal { get; set; }

        [DataMember]
        public bool OutlineVisible { get; set; }

        [DataMember]
        public bool ApplyClippingToVolumeRendering { get; set; }

        [DataMember]
        public float Angle1 { get; set; }

        [DataMember]
        public float Angle2 { get; set; }

        [DataMember]
        public SliceRenderMode RenderMode { get; set; }

        [DataMember]
        public Vector3 Position { get; set; }
    }

    [DataContract]
    public class SceneProperties
    {
        [DataMember]
        public bool BoxVisible { get; set; }

        [DataMember]
        public bool BoxGridVisible { get; set; }

        [DataMember]
        public bool BoxScaleVisible { get; set; }

        [DataMember]
        public bool BoxTextVisible { get; set; }

        [DataMember]
        public bool OrientationCrossVisible { get; set; }

        [DataMember]
        public bool OrientationCrossOnBox { get; set; }
    }

    [DataContract]
    public class ProjectionProperties
    {
        [DataMember]
        public double ProjectionAngle { get; set; }

        [DataMember]
        public double ScaleZ { get; set; }

        [DataMember]
        public double Zoom { get; set; }
    }

    [DataContract]
    public class LightingProperties
    {
        [DataMember]
        public double Azimuth { get; set; }

        [DataMember]
        public double Elongation { get; set; }

        [DataMember]
        public double Intensity { get; set; }

        [DataMember]
        public LightMode Mode { get; set; }
    }

    /// <summary>
    /// An opacity ramp running from the start point to the end point, each given as
    /// (intensity, opacity) in 0..1.
    /// </summary>
    [DataContract]
    public class OpacityGradation
    {
        public OpacityGradation(Vector2 start, Vector2 end)
        {
            Start = start;
            End = end;
        }

        [DataMember]
        public Vector2 Start { get; set; }

        [DataMember]
        public Vector2 End { get; set; }
    }

    [DataContract]
    public class IsoSurfaceProperties
    {
        [DataMember]
        public int Channel { get; set; }

        [DataMember]
        public float Threshold { get; set; }

        [DataMember]
        public int Time { get; set; }

        [DataMember]
        public bool IsVisible { get; set; }

        [DataMember]
        public Color3 Color { get; set; }
    }
}
