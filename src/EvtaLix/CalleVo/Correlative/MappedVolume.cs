/*
 * Pairs a correlative volume with the scene volume entity created for it. Both references are
 * fixed at construction, so remapping a volume needs a new instance.
 */
using arivis.amber.scene;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    internal class MappedVolume
    {
        #region Properties

        public Correlative3dVolume CorrelativeVolume { get; }

        public IVolume VolumeEntity { get; }

        #endregion Properties

        #region Constructors

        public MappedVolume(Correlative3dVolume correlativeVolume, IVolume volumeEntity)
        {
            CorrelativeVolume = correlativeVolume;
            VolumeEntity = volumeEntity;
        }

        #endregion Constructors
    }
}
