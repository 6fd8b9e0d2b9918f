// Stand-in for the volume rendering engine's bookmarks (arivis.eve.model): what the view looked
// like, to be put back on data loaded afresh.
using System;

namespace arivis.eve.model
{
    public class EveBookmark
    {
        private readonly RenderSettings saved = new RenderSettings();

        private EveBookmark()
        {
        }

        public static EveBookmark CreateBookmarkFromModel(RenderSettings settings)
        {
            var bookmark = new EveBookmark();
            settings.CopyTo(bookmark.saved, true);
            return bookmark;
        }

        /// <summary>
        /// Puts back the camera, render mode, light and clip mode, and the visibility and transfer
        /// functions of the channels both have; the data's size and scaling stay.
        /// </summary>
        public static void ApplyBookmarkToModel(RenderSettings settings, EveBookmark bookmark)
        {
            var saved = bookmark.saved;
            settings.Camera.setCameraProperties(saved.Camera.getCameraProperties());
            settings.Camera.ProjectionFactor = saved.Camera.ProjectionFactor;
            settings.RenderMode = saved.RenderMode;
            settings.ClipMode = saved.ClipMode;
            settings.ZScaling = saved.ZScaling;
            settings.Light.Intensity = saved.Light.Intensity;
            settings.Light.SetDirection(saved.Light.Azimuth, saved.Light.Elongation);
            settings.Light.Lightmode = saved.Light.Lightmode;
            for (var i = 0; i < Math.Min(settings.Channels.Count, saved.Channels.Count); i++)
            {
                settings.Channels[i].Visible = saved.Channels[i].Visible;
                settings.Channels[i].ITF = saved.Channels[i].ITF;
                settings.Channels[i].ITFOverride = saved.Channels[i].ITFOverride;
                settings.Channels[i].CtfMapping = saved.Channels[i].CtfMapping;
            }
        }
    }
}
