// Stand-in for the host application's display settings (Zenlelio.Micro.Imaging.View). WPF-typed
// values are kept in plain fields, so the classes still load where WPF is missing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Zenlelio.Micro.Imaging.View
{
    public enum ChannelColorModes
    {
        Fluorescence,
        Palette
    }

    public partial class ImagePaletteEntry
    {
        public byte Red { get; set; }

        public byte Green { get; set; }

        public byte Blue { get; set; }
    }

    public partial class ImagePalette
    {
        public ImagePaletteEntry[] Items { get; set; } = new ImagePaletteEntry[0];
    }

    public partial class ChannelSetting
    {
        private object color;

        private object splinePoints;

        private string name;

        private bool isSelected = true;

        public string Name { get => this.name; set => this.Set(ref this.name, value); }

        public bool IsSelected { get => this.isSelected; set => this.Set(ref this.isSelected, value); }

        public double Gamma { get; set; } = 1d;

        public bool IsSplineMode { get; set; }

        public ChannelColorModes ColorMode { get; set; }

        public ImagePalette ActualPalette { get; set; }

        public Color Color
        {
            get => this.color is Color c ? c : default(Color);
            set => this.Set(ref this.color, value);
        }

        public PointCollection SplinePoints
        {
            get => this.splinePoints as PointCollection;
            set => this.splinePoints = value;
        }
    }

    public partial class DisplaySetting
    {
        public ChannelSettingCollection Channels { get; } = new ChannelSettingCollection();
    }
}
