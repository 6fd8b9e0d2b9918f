/*
 * Adapts an ImageDocument to IDataSource. The constructor derives the size, the channel and time
 * point counts, the voxel spacing in micrometres and a voxel data type from the document. Read
 * then copies one channel and time point of the image, slice by slice, into the request's native
 * buffer, applying that channel's display mapping. With dummyData set, Read fills the buffer with
 * random values instead.
 */
using arivis.amber.data;
using SharpDX;
using System;
using System.Runtime.InteropServices;
using Zenlelio.Micro.Imaging;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public class ImageDataSource : IDataSource
    {
        #region Properties

        public DataType DataType { get; }
        public int ChannelCount { get; }
        public int TimepointCount { get; }
        public Vector3 Spacing { get; }
        public Int3 Offset { get { return new Int3(0); } }
        public Int3 Size { get; }

        #endregion Properties

        #region Fields

        private ImageDocument image;
        private bool dummyData;

        #endregion Fields

        #region Constructors

        public ImageDataSource(ImageDocument image, bool dummyData = false)
        {
            this.image = image;
            ChannelCount = image.Bounds.SizeC;
            TimepointCount = image.Bounds.SizeT;
            Size = new Int3(image.Bounds.SizeX, image.Bounds.SizeY, image.Bounds.SizeZ);
            // Width and height scaling must be distance units; any other scaling type fails this
            // cast.
            var pixelSizeX = (float)((DistanceUnitItem)image.Metadata.Scaling[ImageDimension.Width]).TotalMicrometers;
            var pixelSizeY = (float)((DistanceUnitItem)image.Metadata.Scaling[ImageDimension.Height]).TotalMicrometers;
            double pixelSizeZ;

            // With no depth scaling and 0.2 µm pixels, Z spacing is 0.6 µm. A pixel-unit depth
            // value of 2 gives 0.4 µm, and a distance-unit depth value is used directly.
            if (!image.Metadata.Scaling.HasScalingForDimension(ImageDimension.Depth))
            {
                pixelSizeZ = 3 * pixelSizeX;
            }
            else if (image.Metadata.Scaling[ImageDimension.Depth] is PixelUnitItem)
            {
                pixelSizeZ = image.Metadata.Scaling[ImageDimension.Depth].Value * pixelSizeX;
            }
            else
            {
                pixelSizeZ = (float)((DistanceUnitItem)image.Metadata.Scaling[ImageDimension.Depth]).TotalMicrometers;
            }

            Spacing = new Vector3()
            {
                X = pixelSizeX,
                Y = pixelSizeY,
                Z = (float)pixelSizeZ,
            };

            this.dummyData = dummyData;
            // Only Gray8 and Gray16 keep their integer type; every other pixel type is delivered
            // as float, and Read requests Gray32Float to match.
            switch (image.PixelType)
            {
                case Zenlelio.Micro.Imaging.PixelType.Gray8:
                    DataType = DataType.byteType;

                    break;

                case Zenlelio.Micro.Imaging.PixelType.Gray16:
                    DataType = DataType.shortType;
                    break;

                default:
                    DataType = DataType.floatType;
                    break;
            }
        }

        #endregion Constructors

        #region Methods

        public void ReadDummy(DataSourceRequest request)
        {
            // The count is in voxels, so the buffer must hold voxelCount elements of the data
            // type; for the float type, nothing is written.
            var voxelCount = request.ReadRegion.Size.X * request.ReadRegion.Size.Y * request.ReadRegion.Size.Z;

            if (DataType == DataType.byteType)
            {
                var bytes = new byte[voxelCount];
                new Random().NextBytes(bytes);
                Marshal.Copy(bytes, 0, request.Result.DataPointer, voxelCount);
            }
            else if (DataType == DataType.shortType)
            {
                var rnd = new Random();
                var shorts = new short[voxelCount];
                for (int i = 0; i < voxelCount; i++)
                {
                    // NextDouble stays below 1, so the values fall between 0 and 32766.
                    shorts[i] = (short)(rnd.NextDouble() * short.MaxValue);
                }
                Marshal.Copy(shorts, 0, request.Result.DataPointer, voxelCount);
            }
        }

        public void Read(DataSourceRequest request)
        {
            if (dummyData)
            {
                ReadDummy(request);
                return;
            }

            var region = request.ReadRegion;
            // The subset covers the whole X-Y plane of one channel and one time point; only Z
            // changes from slice to slice.
            var subsetSingleChannel = new SubsetBounds(0, 0, Size.X, Size.Y)
            {
                StartC = request.Channel,
                SizeC = 1,
                StartT = request.Timepoint,
                SizeT = 1,
            };

            using (var imageAccessor = image.CreateAccessor())
            {
                // Any exception during the copy is swallowed, and the remaining slices of the
                // buffer stay unwritten.
                try
                {
                    // Slices are packed back to back: a 256 by 256 region of shorts gives 131072
                    // bytes per slice and a row stride of 512 bytes.
                    var sliceSize = DataTypeExtensions.SizeInBytes(DataType) * region.Size.X * region.Size.Y;
                    IntPtr ptr = request.Result.DataPointer;
                    var datamapping = GetDatamappingForChannel(request.Channel);

                    for (int z = 0; z < region.Size.Z; z++)
                    {
                        subsetSingleChannel.StartZ = z;
                        imageAccessor.CopyPixelsToBuffer(subsetSingleChannel, System.Windows.Int32Rect.Empty,
                            ptr, region.Size.X * region.Size.Y * DataTypeExtensions.SizeInBytes(DataType), region.Size.X * DataTypeExtensions.SizeInBytes(DataType), DataType == DataType.byteType ? Zenlelio.Micro.Imaging.PixelType.Gray8 : DataType == DataType.shortType ? Zenlelio.Micro.Imaging.PixelType.Gray16 : Zenlelio.Micro.Imaging.PixelType.Gray32Float,
                            new System.Windows.Int32Rect(0, 0, region.Size.X, region.Size.Y), System.Windows.Int32Rect.Empty, datamapping);

                        ptr = IntPtr.Add(ptr, sliceSize);
                    }
                }
                catch
                {
                }
            }
        }

        private DataMapping GetDatamappingForChannel(int channel)
        {
            var channelSettings = image.Metadata.DisplaySetting.Channels;
            // Channels without a display setting get a null mapping.
            if (channel >= channelSettings.Count)
            {
                return null;
            }
            return channelSettings[channel];
        }

        #endregion Methods
    }
}
