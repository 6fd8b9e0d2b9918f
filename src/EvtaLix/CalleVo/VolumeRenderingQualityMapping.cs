/*
 * Maps a precision level to a memory budget per channel through a fixed table of cubic volume
 * resolutions. Each entry's memory is its resolution cubed and divided by 1024, which is the
 * inverse of the scaling that PerformanceClassMapping applies.
 */
using System.Collections.Generic;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{

    internal class VolumeRenderingQualityMapping
    {
        /// <summary>
        /// The ten entries run from coarse to fine; the precision index counts from the end of the
        /// list.
        /// </summary>
        private static readonly List<VolumeRenderingQualityMapping> QualityMap = new List<VolumeRenderingQualityMapping>()
                                                                                     {
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 128 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 256 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 512 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 512 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 1024 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 1024 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 1024 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 2048 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 2048 },
                                                                                         new VolumeRenderingQualityMapping { VolumeDataResolution = 2048 },
                                                                                     };



        public long VolumeDataResolution { get; set; }

        /// <summary>
        /// For 2048, the product is 8589934592, and dividing by 1024 gives 8388608, which fits in
        /// an int.
        /// </summary>
        public int MemoryPerChannel { get { long memory = VolumeDataResolution * VolumeDataResolution * VolumeDataResolution; return (int)(memory / 1024); } }

        public static int GetMappedQuality(int precisionLevel)
        {
            // Precision 1 gives index 9 (2048), precision 7 gives index 3 (512), and precision 10
            // gives index 0 (128). Values outside the range are clamped, so 0 or less maps to 2048
            // and values above 10 map to 128.
            int idx = QualityMap.Count - precisionLevel;

            if (idx < 0)
            {
                idx = 0;
            }
            else if (idx > QualityMap.Count - 1)
            {
                idx = QualityMap.Count - 1;
            }

            return QualityMap[idx].MemoryPerChannel;
        }
    }
}
