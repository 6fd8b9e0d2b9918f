/*
 * Supplies a one-channel, one-time-point byte volume of the given size with unit spacing, whose
 * reads return fresh random bytes.
 */
using arivis.amber.data;
using SharpDX;
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    internal class RandomDataSource : IDataSource
    {
        #region Constructors

        public RandomDataSource(int w, int h, int d)
        {
            Size = new Int3(w, h, d);
        }

        #endregion Constructors

        #region Properties

        public DataType DataType => DataType.byteType;

        public int ChannelCount => 1;

        public int TimepointCount => 1;

        public Vector3 Spacing => new Vector3(1, 1, 1);

        public Int3 Offset => new Int3(0);

        public Int3 Size { get; }

        #endregion Properties

        #region Methods

        public void Read(DataSourceRequest request)
        {
            // One byte is written per voxel of the requested region, so 64 by 64 by 16 gives 65536
            // bytes. The region's offset does not affect the output, and the result buffer must
            // hold that many bytes.
            var voxelCount = request.ReadRegion.Size.X * request.ReadRegion.Size.Y * request.ReadRegion.Size.Z;

            var bytes = new byte[voxelCount];
            new Random().NextBytes(bytes);
            Marshal.Copy(bytes, 0, request.Result.DataPointer, voxelCount);
        }

        #endregion Methods
    }
}
