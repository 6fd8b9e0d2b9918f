/*
 * Stores one render series keyframe: a thumbnail, scene and camera poses, a scene scale and
 * per-key channel transparency settings. Interpolate blends two keyframes into a new entry without
 * a thumbnail, and the render loop applies that entry for each output frame. InterpolateChannels
 * requires both keyframes to have matching channel layouts and throws otherwise.
 */
using arivis.amber;
using SharpDX;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public class CwsRenderseriesEntry
    {
        #region Properties

        public Bitmap Thumbnail { get; }
        public BitmapImage ThumbnailBI
        {
            get
            {
                // A new BitmapImage is built on every read by saving the thumbnail as PNG; OnLoad
                // decodes during EndInit, so the stream can be disposed when the using block ends.
                // Interpolated entries have a null Thumbnail, so this getter serves stored
                // keyframes only.
                BitmapImage bi = null;
                using (var memory = new MemoryStream())
                {
                    Thumbnail.Save(memory, ImageFormat.Png);
                    memory.Position = 0;

                    bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = memory;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                }
                return bi;
            }
        }

        public Pose ScenePose { get; }
        public Pose CameraPose { get; }
        public Vector3 SceneScale { get; }

        public Dictionary<int,List<ChannelEntry>> ChannelSettings { get; }

        #endregion Properties

        #region Constructors

        public CwsRenderseriesEntry(Bitmap thumb, Pose scenePose, Pose cameraPose, Vector3 sceneScale, Dictionary<int, List<ChannelEntry>> channelSettings)
        {
            Thumbnail = thumb;
            ScenePose = scenePose;
            CameraPose = cameraPose;
            SceneScale = sceneScale;
            // The channel dictionary is stored by reference, not copied.
            ChannelSettings = channelSettings;

        }

        #endregion Constructors

        #region Methods

        public static CwsRenderseriesEntry Interpolate(CwsRenderseriesEntry p1, CwsRenderseriesEntry p2, float ratio)
        {
            // The scale uses a linear Vector3.Lerp, so (1,1,1) to (2,2,2) at ratio 0.25 gives
            // (1.25,1.25,1.25).
            var scenePose = Pose.Lerp(p1.ScenePose, p2.ScenePose, ratio);
            var cameraPose = Pose.Lerp(p1.CameraPose, p2.CameraPose, ratio);
            var scale = Vector3.Lerp(p1.SceneScale, p2.SceneScale, ratio);
            var channels = InterpolateChannels(p1.ChannelSettings, p2.ChannelSettings, ratio);
            return new CwsRenderseriesEntry(null, scenePose, cameraPose, scale, channels);
        }

        public static Dictionary<int, List<ChannelEntry>> InterpolateChannels(Dictionary<int, List<ChannelEntry>> cs1, Dictionary<int, List<ChannelEntry>> cs2, float ratio)
        {
            // Both dictionaries must have the same nonzero number of keys. Every key of cs1 must
            // exist in cs2, and each channel id in a cs1 list must appear in the matching cs2
            // list.
            if (cs1.Count != cs2.Count)
            {
                throw new System.ArgumentException("Channel count mismatch between render series entries.");
            }

            if (cs1.Count == 0)
            {
                throw new System.ArgumentException("Channel count must not be 0 for render series entries.");
            }

            var result = new Dictionary<int, List<ChannelEntry>>();
            foreach (var c in cs1)
            {
                cs2.TryGetValue(c.Key, out List<ChannelEntry> c2);
                if (c2 == null)
                {
                    throw new System.ArgumentException("Channel mismatch between render series entries.");
                }
                var channels = new List<ChannelEntry>();
                foreach (var channel1 in c.Value)
                {
                    // Channels found only in cs2 are dropped, duplicate ids match their first
                    // occurrence, and the output order follows cs1.
                    var channel2 = c2.FirstOrDefault(ch => ch.ChannelId == channel1.ChannelId);
                    if (channel2 == null)
                    {
                        throw new System.ArgumentException("Channel mismatch between render series entries.");
                    }

                    // Each value is a straight linear blend; for example, a threshold going from
                    // 10 to 30 at ratio 0.5 gives 20.
                    var threshold = MathUtil.Lerp(channel1.TransparencyThreshold, channel2.TransparencyThreshold, ratio);
                    var max = MathUtil.Lerp(channel1.TransparencyMaximum, channel2.TransparencyMaximum, ratio);
                    var ramp = MathUtil.Lerp(channel1.TransparencyRamp, channel2.TransparencyRamp, ratio);
                    channels.Add(new ChannelEntry(channel1.ChannelId, threshold, max, ramp));
                }
                result.Add(c.Key,channels);
            }
            return result;
        }

        #endregion Methods
    }
}
