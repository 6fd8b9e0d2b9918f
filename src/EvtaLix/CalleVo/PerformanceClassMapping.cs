/*
 * Maps performance classes to minimum precision levels, and derives a performance class from a
 * memory budget per channel. The memory figure is turned into an approximate cubic edge length,
 * which is then compared against power-of-two thresholds.
 */
using Zenlelio.Micro.Imaging3D.ViewModels;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    public static class PerformanceClassMapping
    {
        /// <summary>
        /// A lower number means a finer precision level; any class not listed, such as Good, gets
        /// 5.
        /// </summary>
        public static int PerformanceClassToMinPrecision(PerformanceClass perfClass)
        {
            switch (perfClass)
            {
                case PerformanceClass.Insufficient:
                    return 7;
                case PerformanceClass.Satisfactory:
                    return 6;
                default:
                    return 5;
                case PerformanceClass.Excellent:
                    return 4;
                case PerformanceClass.Insane:
                    return 1;
            }
        }

        public static PerformanceClass PerformanceClassFromMaxMemoryPerChannel(long maxMemPerChannel)
        {
            // The input is multiplied back by 1024 and the cube root taken. For example,
            // VolumeRenderingQualityMapping's value for resolution 512 gives about 512, which plus
            // 150 is about 662, which is Good.
            var memPerChannelInBytes = maxMemPerChannel*1024;
            long roughQualityEstimate = (long)System.Math.Pow(memPerChannelInBytes, (1.0 / 3.0));
            roughQualityEstimate+=150;//to compensate the oversized rendering volume by arivis to approx equal the actually used res within the data


            if (roughQualityEstimate >= 2048)
                return PerformanceClass.Insane;
            if (roughQualityEstimate >= 1024)
                return PerformanceClass.Excellent;
            if (roughQualityEstimate >= 512)
                return PerformanceClass.Good;
            if (roughQualityEstimate >= 256)
                return PerformanceClass.Satisfactory;
            return PerformanceClass.Insufficient;
        }

    }
}
