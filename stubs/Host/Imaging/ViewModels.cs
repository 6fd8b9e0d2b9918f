// Stand-in for the host application's image view models (Zenlelio.Micro.Imaging.ViewModels).
using System.Collections.Generic;
using System.Windows;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.Imaging.ViewModels
{
    public partial class DimensionViewModel
    {
        public ImageDimension Dimension { get; set; }

        public int Current { get; set; }
    }

    public partial class ImageViewModel : BindableObject
    {
        /// <summary>
        /// The name of the view the viewer shows, such as "2D" or "3D".
        /// </summary>
        public string CurrentViewName { get; set; }

        public List<DimensionViewModel> Dimensions { get; } = new List<DimensionViewModel>();
    }

    public partial class Image2dViewModel : ImageViewModel
    {
        public DisplaySetting DisplaySetting { get; set; } = new DisplaySetting();

        public double Zoom { get; set; } = 1d;

        public Rect Viewport { get; set; }
    }
}
