// Stand-in for the host application's image accessor: a view of an image document within
// bounds, which copies its pixels out to a buffer.
using System;
using System.Windows;

namespace Zenlelio.Micro.Imaging
{
    /// <summary>
    /// How copy bounds are read: from the image's origin.
    /// </summary>
    public enum BoundsOrigin
    {
        Origin
    }

    public partial class ImageSubBlockCollection
    {
        public ImageSubBlockCollection(long totalMemorySize)
        {
            this.TotalMemorySize = totalMemorySize;
        }

        public long TotalMemorySize { get; }
    }

    public partial class ImageAccessor : IDisposable
    {
        private readonly ImageDocument document;

        internal ImageAccessor(ImageDocument document, SubsetBounds bounds)
        {
            this.document = document;
            this.Bounds = bounds;
        }

        public SubsetBounds Bounds { get; }

        public PixelType PixelType => this.document.PixelType;

        public ImageDocument ContainerDocument => this.document;

        public ImageAccessor CreateAccessor(SubsetBounds bounds)
        {
            return this.document.CreateAccessor(bounds);
        }

        /// <summary>
        /// The document's pixels are all in memory, as one block the size of these bounds.
        /// </summary>
        public ImageSubBlockCollection GetSubBlocks()
        {
            return new ImageSubBlockCollection(this.document.GetByteCount(this.Bounds));
        }

        /// <summary>
        /// Unloads blocks that are not in use; the in-memory pixels have none to unload.
        /// </summary>
        public void MakeSpace(int keepNeighbours)
        {
        }

        /// <summary>
        /// Copies the first plane of the bounds (its XY part, or sourceRect within it when
        /// given) into bufferRect of the buffer, sampling the nearest pixel where the sizes
        /// differ; pixels outside a given clipRect are left as they are. Pixels of another type
        /// than the buffer's are mapped to 8 bits through the mapping's Low and High (the whole
        /// range without a mapping).
        /// </summary>
        public void CopyPixelsToArray(SubsetBounds bounds, Int32Rect sourceRect, byte[] buffer, int stride, int offset, PixelType bufferPixelType,
                                      Int32Rect bufferRect, Int32Rect clipRect, DataMapping mapping, BoundsOrigin origin)
        {
            var source = sourceRect.IsEmpty ? new Int32Rect(bounds.StartX, bounds.StartY, bounds.SizeX, bounds.SizeY) : sourceRect;
            var target = bufferRect.IsEmpty ? new Int32Rect(0, 0, source.Width, source.Height) : bufferRect;
            var whole = this.document.Bounds;
            if (source.X < 0 || source.Y < 0 || source.X + source.Width > whole.SizeX || source.Y + source.Height > whole.SizeY
                || bounds.StartZ >= whole.SizeZ || bounds.StartC >= whole.SizeC || bounds.StartT >= whole.SizeT)
            {
                throw new ArgumentOutOfRangeException(nameof(bounds), bounds.ToString());
            }

            if (bufferPixelType != this.PixelType && bufferPixelType != PixelType.Gray8)
            {
                throw new NotSupportedException(bufferPixelType.ToString());
            }

            var pixelBytes = bufferPixelType.GetBytesPerPixel();
            var fullScale = (1 << this.PixelType.GetComponentBitCount()) - 1;
            var pixels = this.document.Pixels;
            var map = mapping ?? new DataMapping();
            for (var y = 0; y < target.Height; y++)
            {
                for (var x = 0; x < target.Width; x++)
                {
                    var (bx, by) = (target.X + x, target.Y + y);
                    if (!clipRect.IsEmpty && (bx < clipRect.X || by < clipRect.Y || bx >= clipRect.X + clipRect.Width || by >= clipRect.Y + clipRect.Height))
                    {
                        continue;
                    }

                    var from = this.document.GetPixelIndex(
                        source.X + (x * source.Width / target.Width), source.Y + (y * source.Height / target.Height), bounds.StartZ, bounds.StartC, bounds.StartT);
                    var to = offset + (by * stride) + (bx * pixelBytes);
                    if (bufferPixelType == this.PixelType)
                    {
                        Array.Copy(pixels, from, buffer, to, pixelBytes);
                    }
                    else
                    {
                        var value = this.PixelType == PixelType.Gray16 ? BitConverter.ToUInt16(pixels, from) : pixels[from];
                        buffer[to] = map.MapToByte(value / (double)fullScale);
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
