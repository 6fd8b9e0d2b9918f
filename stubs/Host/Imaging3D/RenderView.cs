// Stand-in for the host application's 3D view values the rendering engine's settings are made
// from (Zenlelio.Micro.Imaging3D.ViewModels): performance classes, per-plane flags, a channel's
// changes told again, and a camera built from its values.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media.Media3D;

namespace Zenlelio.Micro.Imaging3D.ViewModels
{
    /// <summary>
    /// How well the graphics hardware renders, from worst to best.
    /// </summary>
    public enum PerformanceClass
    {
        Insufficient,
        Satisfactory,
        Good,
        Excellent,
        Insane
    }

    /// <summary>
    /// A value for each image plane.
    /// </summary>
    public class PlaneIndexedObject<T>
    {
        private readonly Dictionary<ImagePlane, T> values = new Dictionary<ImagePlane, T>();

        public T this[ImagePlane plane]
        {
            get => this.values.TryGetValue(plane, out var value) ? value : default(T);
            set => this.values[plane] = value;
        }
    }

    public partial class Render3dChannelSetting
    {
        public PlaneIndexedObject<bool> IsClippedInSurfaceMode { get; } = new PlaneIndexedObject<bool>();

        /// <summary>
        /// A change of the channel setting's property, raised again by this setting.
        /// </summary>
        public class Render3dChannelPropertyChangedEventArgs : PropertyChangedEventArgs
        {
            public Render3dChannelPropertyChangedEventArgs(string propertyName, PropertyChangedEventArgs originalPropertyChangedEventArgs)
                : base(propertyName)
            {
                this.OriginalPropertyChangedEventArgs = originalPropertyChangedEventArgs;
            }

            public PropertyChangedEventArgs OriginalPropertyChangedEventArgs { get; }
        }
    }

    public partial class Render3dCamera
    {
        public Render3dCamera()
        {
        }

        /// <summary>
        /// The view direction runs from the position to the look-at point.
        /// </summary>
        public Render3dCamera(Point3D position, Point3D lookAt, Vector3D upDirection, Quaternion rotation)
        {
            this.Position = position;
            this.LookAt = lookAt;
            this.UpDirection = upDirection;
            this.ViewDirection = lookAt - position;
            this.Rotation = rotation;
        }
    }
}
