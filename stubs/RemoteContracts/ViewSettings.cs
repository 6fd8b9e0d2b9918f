// Stand-in for the remote analysis application's view setting types (arivis.browser.remote.interop).
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Windows;

namespace arivis.browser.remote.interop
{
    /// <summary>
    /// Base of the 2D and 3D view settings sent to the remote application.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ViewSetting2d))]
    [KnownType(typeof(ViewSetting3d))]
    public class ViewSetting
    {
        /// <summary>
        /// Returns a deep copy, made by a round trip through the DataContractSerializer, so the
        /// copy shares no objects with the original.
        /// </summary>
        public ViewSetting Clone()
        {
            var serializer = new DataContractSerializer(typeof(ViewSetting));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, this);
                stream.Position = 0;
                return (ViewSetting)serializer.ReadObject(stream);
            }
        }
    }

    [DataContract]
    public class ViewSetting2d : ViewSetting
    {
        [DataMember]
        public List<ChannelProperties> Channels { get; set; }

        [DataMember]
        public int Plane { get; set; }

        [DataMember]
        public int Time { get; set; }

        [DataMember]
        public float Zoom { get; set; }

        [DataMember]
        public Rect Viewport { get; set; }
    }

    [DataContract]
    public class ViewSetting3d : ViewSetting
    {
        [DataMember]
        public int Time { get; set; }

        [DataMember]
        public CameraProperties Camera { get; set; }

        [DataMember]
        public List<ChannelProperties> Channels { get; set; }

        [DataMember]
        public List<ClippingProperties> Clipping { get; set; }

        [DataMember]
        public LightingProperties Lighting { get; set; }

        [DataMember]
        public ProjectionProperties Projection { get; set; }

        [DataMember]
        public SceneProperties SceneProperties { get; set; }

        [DataMember]
        public RenderMode RenderMode { get; set; }

        [DataMember]
        public Color3 Background { get; set; }

        [DataMember]
        public List<OpacityGradation> Opacity { get; set; }

        [DataMember]
        public List<IsoSurfaceProperties> IsoSurfaces { get; set; }
    }
}
