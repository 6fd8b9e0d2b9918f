// Stand-in for the host application's documents: a document base and an image document with its
// file, metadata, channel metadata and sub-blocks.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenlelio.Micro.Metadata;

namespace Zenlelio.Micro.Document
{
    public partial class DocumentBase
    {
        public string Name { get; set; }

        public FileInfo FileInfo { get; set; }

        public bool CanSave { get; set; }
    }
}

namespace Zenlelio.Micro.Imaging
{
    using Zenlelio.Micro.Document;

    public enum ImageDimension
    {
        X,
        Y,
        Z,
        T,
        Width,
        Height,
        Depth,
        Time,
        TimePoints,
        View_Time
    }

    public partial class ImageDocument : DocumentBase
    {
        public ImageMetadata Metadata { get; } = new ImageMetadata();

        public List<ImageSubBlock> SubBlocks { get; } = new List<ImageSubBlock>();

        public List<DimensionChannelMetadata> DimensionChannelMetadatas { get; } = new List<DimensionChannelMetadata>();

        public IEnumerable<DimensionChannelMetadata> GetDimensionChannelMetadatas()
        {
            return this.DimensionChannelMetadatas;
        }

        /// <summary>
        /// Returns the first channel recorded with the acquisition mode, or null.
        /// </summary>
        public DimensionChannelMetadata GetDimensionChannelMetadata(DimensionChannelMetadata.AcquisitionModes mode)
        {
            return this.DimensionChannelMetadatas.FirstOrDefault(c => c.AcquisitionMode == mode);
        }
    }

    public partial class ImageMetadata
    {
        public ImageInformation Information { get; } = new ImageInformation();
    }

    public partial class ImageInformation
    {
        public ImageInformationImage Image { get; } = new ImageInformationImage();
    }

    public partial class ImageInformationImage
    {
        public string OriginalCompressionMethod { get; set; }
    }

    public partial class ImageSubBlock
    {
        public string OriginalCompressionMethod { get; set; }
    }
}

namespace Zenlelio.Micro.Metadata
{
    public class DimensionChannelMetadata
    {
        public enum AcquisitionModes
        {
            WideField,
            LaserScanningConfocalMicroscopy,
            SpectralDetector
        }

        public AcquisitionModes AcquisitionMode { get; set; }

        public bool HasPhase { get; set; }

        public bool IsRawAiryscanChannel { get; set; }

        public bool HasSIMSettings { get; set; }
    }
}
