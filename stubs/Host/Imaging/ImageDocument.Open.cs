// Stand-in for the host application's image opening (from the documents the host holds), stack
// rotation metadata and the dispatcher a document belongs to.
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Zenlelio.Micro.xClr.Core.Metadata;

namespace Zenlelio.Micro.Document
{
    public partial class DocumentBase
    {
        /// <summary>
        /// The dispatcher whose thread the document's views and notifications use.
        /// </summary>
        public Dispatcher Dispatcher { get; set; }
    }
}

namespace Zenlelio.Micro.Imaging
{
    public class ImageOpeningOptions
    {
        public bool IsReadOnly { get; set; }

        public bool IsLoadOnDemand { get; set; }
    }

    public partial class ImageDocument
    {
        /// <summary>
        /// Binds the document to the file and takes the pixel type, bounds, pixels, scaling and
        /// display settings of the image document the host holds open under that file. The
        /// file's own reader is not part of the stand-in; a file that the host doesn't hold and
        /// that isn't on disk throws FileNotFoundException.
        /// </summary>
        public void Open(string fileName, ImageOpeningOptions options)
        {
            var file = new FileInfo(fileName);
            var held = OpenDocumentsManager.Instance.OpenDocuments.OfType<ImageDocument>()
                .FirstOrDefault(d => string.Equals(d.FileInfo?.FullName, file.FullName, StringComparison.OrdinalIgnoreCase));
            if (held == null && !file.Exists)
            {
                throw new FileNotFoundException("Image file not found.", fileName);
            }

            this.FileInfo = file;
            this.Name = Path.GetFileNameWithoutExtension(fileName);
            this.CanSave = !options.IsReadOnly;
            if (held != null)
            {
                this.PixelType = held.PixelType;
                this.Bounds = held.Bounds.Clone();
                this.Pixels = held.Pixels;
                this.Metadata.Merge(held.Metadata);
            }
        }
    }

    public partial class ImageInformationImage
    {
        public ImageSpatialRelations SpatialRelations { get; } = new ImageSpatialRelations();
    }

    public partial class ImageSpatialRelations
    {
        public StackRotation StackRotation { get; set; }
    }
}

namespace Zenlelio.Micro.xClr.Core.Metadata
{
    /// <summary>
    /// The rotation of an image stack about an axis, by an angle in radians.
    /// </summary>
    public class StackRotation
    {
        public bool HasAxisOfRotation => this.AxisOfRotation != null;

        public Tuple<double, double, double> AxisOfRotation { get; set; }

        public double Angle { get; set; }
    }
}
