// Stand-in for the remote analysis application's view-model interfaces (arivis.browser.remote).
using System.Collections.Generic;
using System.Windows;
using arivis.browser.remote.interop;

namespace arivis.browser.remote
{
    public interface IViewModel
    {
        string ViewName { get; }
    }

    public interface IViewModel2d : IViewModel
    {
        int Plane { get; set; }
        int Time { get; set; }
        List<ChannelProperties> Channels { get; set; }
        float Zoom { get; set; }
        Rect Viewport { get; set; }
        ViewSetting2d Setting { get; set; }
    }

    public interface IViewModel3d : IViewModel
    {
        int Time { get; set; }
        CameraProperties Camera { get; set; }
        List<ClippingProperties> Clipping { get; set; }
        SceneProperties SceneProperties { get; set; }
        ProjectionProperties Projection { get; set; }
        LightingProperties Lighting { get; set; }
        List<ChannelProperties> Channels { get; set; }
        List<OpacityGradation> Opacity { get; set; }
        List<IsoSurfaceProperties> IsoSurfaces { get; set; }
        RenderMode RenderMode { get; set; }
        Color3 Background { get; set; }
        ViewSetting3d Setting { get; set; }
    }
}
