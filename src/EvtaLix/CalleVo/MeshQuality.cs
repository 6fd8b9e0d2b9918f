/*
 * A fixed table of quality presets, ordered by increasing source resolution, where each pairs a
 * sampling resolution with a decimation factor. GetMappedQuality turns a precision level into a
 * table entry by counting back from the end of the table, clamped to the table's range.
 */
using System.Collections.Generic;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	internal class MeshQuality
	{
        private static readonly List<MeshQuality> TheMeshQualityMap = new List<MeshQuality>
            {
				new MeshQuality {SourceDataResolution = 128, DecimationFactor =  1.0f},
				new MeshQuality {SourceDataResolution = 256, DecimationFactor =  1.0f},
				new MeshQuality {SourceDataResolution = 512, DecimationFactor =  0.75f},
				new MeshQuality {SourceDataResolution = 512, DecimationFactor =  1.0f},
				new MeshQuality {SourceDataResolution = 1024, DecimationFactor = 0.65f},
				new MeshQuality {SourceDataResolution = 1024, DecimationFactor = 0.8f},
				new MeshQuality {SourceDataResolution = 1024, DecimationFactor = 1.0f},
				new MeshQuality {SourceDataResolution = 2048, DecimationFactor = 0.5f},
				new MeshQuality {SourceDataResolution = 2048, DecimationFactor = 0.65f},
				new MeshQuality {SourceDataResolution = 2048, DecimationFactor = 0.75f},
            };

        private static readonly int MaxIndex = TheMeshQualityMap.Count - 1;

        public static List<MeshQuality> MeshQualityMap { get { return TheMeshQualityMap; } }


        public float DecimationFactor { get; set; }


        public int SourceDataResolution { get; set; }


        public static MeshQuality GetMappedQuality(int precisionLevel)
        {
            // A higher precision level selects an earlier entry. With ten entries, level 1 gives
            // index 9 (2048, 0.75) and level 10 gives index 0 (128, 1.0).
            int index = TheMeshQualityMap.Count - precisionLevel;

            // Levels above ten clamp to the first entry; zero and negative levels clamp to the
            // last one.
            if (index < 0)
            {
                index = 0;
            }
            else if (index > MaxIndex)
            {
                index = MaxIndex;
            }

            return MeshQualityMap[index];
        }
    }
}
