/*
 * Presents a wrapped 2D image view model through the remote IViewModel2d interface as read-only
 * values. Each getter reads the wrapped model when called and builds new interop objects, and
 * every setter discards its value. Setting gathers the other getters into one ViewSetting2d.
 * Channel display settings are converted by two private helpers, one turning palettes into colour
 * gradients and one turning spline points into gamma gradations.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.View;
using Zenlelio.Micro.Imaging.ViewModels;
using Zenlelio.Micro.Utilities;

namespace Zenlelio.Micro.AlraNor.Interop
{
  public class ViewModel2d : arivis.browser.remote.IViewModel2d
  {
    readonly Image2dViewModel viewModel;
    public ViewModel2d(Image2dViewModel viewModel) => this.viewModel = viewModel;

    int arivis.browser.remote.IViewModel2d.Plane
    {
      // Takes the Current value of the first Z dimension and falls back to 1 when the image has no
      // Z dimension.
      get => viewModel.Dimensions.Where(d => d.Dimension == ImageDimension.Z).Select(d => d.Current).FirstOrDefault(1);
      set { }
    }

    int arivis.browser.remote.IViewModel2d.Time
    {
      // Uses the same lookup on the Time dimension, also falling back to 1.
      get => viewModel.Dimensions.Where(d => d.Dimension == ImageDimension.Time).Select(d => d.Current).FirstOrDefault(1);
      set { }
    }

    System.Collections.Generic.List<arivis.browser.remote.interop.ChannelProperties> arivis.browser.remote.IViewModel2d.Channels
    {
      get
      {
        // A new list is built on every read, so changing it has no effect on the view model.
        var list = new System.Collections.Generic.List<arivis.browser.remote.interop.ChannelProperties>();

        // Gamma is sent as its reciprocal (2 becomes 0.5), and colour bytes are scaled to 0..1
        // (255 becomes 1.0). Spline mode selects Gradation, and any colour mode other than
        // Fluorescence becomes Fixed.
        foreach (var cs in viewModel.DisplaySetting.Channels)
          list.Add(new arivis.browser.remote.interop.ChannelProperties
          {
            IsVisible = cs.IsSelected, Name = cs.Name, Gamma = 1d / cs.Gamma,
            RangeMax = cs.High, RangeMin = cs.Low,
            ColorMode = cs.IsSplineMode ? arivis.browser.remote.interop.ColorMode.Gradation : arivis.browser.remote.interop.ColorMode.Gamma,
            ColorGradient = GetInteropColorGradient(cs.ActualPalette), GammaGradation = GetInteropGammaGradient(cs.SplinePoints),
            Color = new arivis.browser.remote.interop.Color3(cs.Color.R / 255f, cs.Color.G / 255f, cs.Color.B / 255f),
            ChannelColorMode = cs.ColorMode == ChannelColorModes.Fluorescence ? arivis.browser.remote.interop.ChannelColorMode.Fluorescence : arivis.browser.remote.interop.ChannelColorMode.Fixed
          });

        return list;
      }
      set { }
    }

    float arivis.browser.remote.IViewModel2d.Zoom
    {
      get => (float)viewModel.Zoom;
      set { }
    }

    Rect arivis.browser.remote.IViewModel2d.Viewport
    {
      get => viewModel.Viewport;
      set { }
    }

    arivis.browser.remote.interop.ViewSetting2d arivis.browser.remote.IViewModel2d.Setting
    {
      get
      {
        // Casting to the interface is needed to reach the explicitly implemented members, and the
        // local name hides the field.
        var viewModel = this as arivis.browser.remote.IViewModel2d;

        var viewSetting = new arivis.browser.remote.interop.ViewSetting2d();
        viewSetting.Channels = viewModel.Channels;
        viewSetting.Plane = viewModel.Plane;
        viewSetting.Time = viewModel.Time;
        viewSetting.Zoom = viewModel.Zoom;
        viewSetting.Viewport = viewModel.Viewport;

        return viewSetting;
      }
      set
      {
      }
    }

    string arivis.browser.remote.IViewModel.ViewName => "2D";

    #region Private methods
    /// <summary>
    /// Converts a Zen.GUI ImagePalette to a Vision4D color gradient.
    /// </summary>
    /// <param name="palette">Input ImagePalette of the Zen.GUI</param>
    /// <returns>arivis ColorGradient used for Vision4D</returns>    
    private arivis.browser.remote.interop.ColorGradient GetInteropColorGradient(ImagePalette palette)
    {
      // A null palette yields a gradient with no entries.
      var entries = new arivis.browser.remote.interop.ColorGradientEntry[0];
      if (palette != null)
      {
        // Entries are spaced at i/255, as in the 3D adapter, so a palette of 256 entries spans
        // 0..1.
        entries = palette.Items.Select((entry, i) => new arivis.browser.remote.interop.ColorGradientEntry(i / 255f,
          new arivis.browser.remote.interop.Color3(entry.Red / 255f, entry.Green / 255f, entry.Blue / 255f))).ToArray();
      }

      return new arivis.browser.remote.interop.ColorGradient(entries);
    }

    /// <summary>
    /// Converts a Zen.GUI PointCollection to a Vision4D GammaGradation.
    /// </summary>
    /// <param name="splinePoints">Input point collection of the Zen.GUI</param>
    /// <returns>arivis GammaGradation used in Vision4D</returns>
    private arivis.browser.remote.interop.GammaGradation GetInteropGammaGradient(PointCollection splinePoints)
    {
      // Spline points need to have a starting point in (0,0) and an end point in (1,1)
      var points = new arivis.browser.remote.interop.Vector2[0];
      if (splinePoints != null)
      {
        // Coordinates are narrowed from double to float.
        var list = splinePoints.Select(p => new arivis.browser.remote.interop.Vector2((float)p.X, (float)p.Y)).ToList();
        // The fixed endpoints wrap the user points, so [(0.3,0.5)] becomes
        // [(0,0),(0.3,0.5),(1,1)], and an empty collection gives only the two endpoints.
        list.Insert(0, new arivis.browser.remote.interop.Vector2(0, 0));
        list.Add(new arivis.browser.remote.interop.Vector2(1, 1));
        points = list.ToArray();
      }

      // A null collection gives a gradation with no points.
      return new arivis.browser.remote.interop.GammaGradation(points);
    }

    #endregion
  }
}
