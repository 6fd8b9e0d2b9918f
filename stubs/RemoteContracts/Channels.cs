// Stand-in for the remote analysis application's channel display types (arivis.browser.remote.interop).
using System.Runtime.Serialization;

namespace arivis.browser.remote.interop
{
    public enum ColorMode
    {
        Gamma,
        Gradation,
        Gradient
    }

    public enum ChannelColorMode
    {
        Single,
        Fixed,
        Fluorescence
    }

    /// <summary>
    /// Display properties of one channel.
    /// </summary>
    [DataContract]
    public class ChannelProperties
    {
        [DataMember]
        public bool IsVisible { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double Gamma { get; set; }

        [DataMember]
        public double RangeMin { get; set; }

        [DataMember]
        public double RangeMax { get; set; }

        [DataMember]
        public ColorMode ColorMode { get; set; }

        [DataMember]
        public ColorGradient ColorGradient { get; set; }

        [DataMember]
        public GammaGradation GammaGradation { get; set; }

        [DataMember]
        public Color3 Color { get; set; }

        [DataMember]
        public ChannelColorMode ChannelColorMode { get; set; }
    }

    /// <summary>
    /// One colour of a gradient at the given position.
    /// </summary>
    [DataContract]
    public class ColorGradientEntry
    {
        public ColorGradientEntry(float position, Color3 color)
        {
            Position = position;
            Color = color;
        }

        [DataMember]
        public float Position { get; set; }

        [DataMember]
        public Color3 Color { get; set; }
    }

    [DataContract]
    public class ColorGradient
    {
        public ColorGradient(ColorGradientEntry[] entries)
        {
            Entries = entries;
        }

        [DataMember]
        public ColorGradientEntry[] Entries { get; set; }
    }

    /// <summary>
    /// A gamma curve given by its points.
    /// </summary>
    [DataContract]
    public class GammaGradation
    {
        public GammaGradation(Vector2[] points)
        {
            Points = points;
        }

        [DataMember]
        public Vector2[] Points { get; set; }
    }
}
