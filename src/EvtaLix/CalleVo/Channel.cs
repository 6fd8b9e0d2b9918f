/*
 * Holds the display settings of one channel as settable properties; the id is fixed at
 * construction, and the three surface clipping flags can also be set by plane number.
 */
using System;
using System.Windows.Media;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Contains all properties of Calnera Vision4D channel.
    /// </summary>
    class Channel
    {
        /// <summary>
        /// The id is stored as given, so null or empty values are accepted; all other properties
        /// keep their type defaults until assigned.
        /// </summary>
        public Channel(string id)
        {
            Id = id;
        }

        public System.Windows.Media.Color Color { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double TransparencyThreshold { get; set; }
        public double TransparencyRamp { get; set; }
        public double TransparencyMaximum { get; set; }
        public double SurfaceLevel { get; set; }
        public bool IsActive { get; set; }
        public bool VolumeDataVisibleInMixed { get; set; }
        public bool SurfaceDataVisibleInMixed { get; set; }
        public ChannelSetting DataMapping { get; set; }
        public string Id { get; private set; }
        public bool ClipSurfaceOnPlane1 { get; set; }
        public bool ClipSurfaceOnPlane2 { get; set; }
        public bool ClipSurfaceOnPlane3 { get; set; }
        public float AmbientFactor { get; set; }
        public float SpecularFactor { get; set; }
        public float Shininess { get; set; }

        /// <summary>
        /// Plane numbers are one-based: index 1 sets ClipSurfaceOnPlane1, up to 3.
        /// </summary>
        public void SetClipSurfaceOnPlane(int index, bool value)
        {
            switch (index)
            {
                case 1:
                    this.ClipSurfaceOnPlane1 = value;
                    break;
                case 2:
                    this.ClipSurfaceOnPlane2 = value;
                    break;
                case 3:
                    this.ClipSurfaceOnPlane3 = value;
                    break;
                // Any other index, including 0, throws and leaves every flag unchanged.
                default:
                    throw new ArgumentOutOfRangeException("index");
            }
        }
    }
}
