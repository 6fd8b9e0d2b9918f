/*
 * Holds one channel's transparency threshold, maximum and ramp under its channel id. The values
 * are read-only after construction, so render series interpolation builds new instances instead of
 * changing existing ones.
 */
namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public class ChannelEntry
    {
        #region Properties

        public int ChannelId { get; }
        public double TransparencyThreshold { get; }
        public double TransparencyMaximum { get; }
        public double TransparencyRamp { get; }

        #endregion Properties

        #region Constructors

        public ChannelEntry(int id, double threshold, double maximum, double ramp)
        {
            ChannelId = id;
            TransparencyThreshold = threshold;
            TransparencyMaximum = maximum;
            TransparencyRamp = ramp;
        }

        #endregion Constructors
    }
}
