// Stand-in for the host application's image members the correlative 3D view uses: bounds built
// from dimension ranges, pixel copies through unmanaged buffers, distance and pixel scaling
// items, the display setting in the metadata and notifying channel settings.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.Imaging
{
    public class ImageDimensionRange
    {
        public ImageDimensionRange(ImageDimension dimension, int start, int size)
        {
            this.Dimension = dimension;
            this.Start = start;
            this.Size = size;
        }

        public ImageDimension Dimension { get; }

        public int Start { get; }

        public int Size { get; }
    }

    public partial class SubsetBounds
    {
        public SubsetBounds()
        {
        }

        public SubsetBounds(int width, int height)
            : this(0, 0, width, height)
        {
        }

        public SubsetBounds(int x, int y, int width, int height)
        {
            this.StartX = x;
            this.StartY = y;
            this.SizeX = width;
            this.SizeY = height;
        }

        public SubsetBounds(IEnumerable<ImageDimensionRange> ranges)
        {
            foreach (var range in ranges)
            {
                this.SetRange(range.Dimension, range.Start, range.Size);
            }
        }

        public void SetSize(ImageDimension dimension, int size)
        {
            this.SetRange(dimension, this.GetStart(dimension), size);
        }

        private int GetStart(ImageDimension dimension)
        {
            switch (dimension)
            {
                case ImageDimension.X: case ImageDimension.Width: return this.StartX;
                case ImageDimension.Y: case ImageDimension.Height: return this.StartY;
                case ImageDimension.Z: case ImageDimension.Depth: return this.StartZ;
                default: return this.StartT;
            }
        }

        private void SetRange(ImageDimension dimension, int start, int size)
        {
            switch (dimension)
            {
                case ImageDimension.X: case ImageDimension.Width: this.StartX = start; this.SizeX = size; break;
                case ImageDimension.Y: case ImageDimension.Height: this.StartY = start; this.SizeY = size; break;
                case ImageDimension.Z: case ImageDimension.Depth: this.StartZ = start; this.SizeZ = size; break;
                default: this.StartT = start; this.SizeT = size; break;
            }
        }
    }

    public partial class ImageAccessor
    {
        /// <summary>
        /// CopyPixelsToArray into an unmanaged buffer of bufferSize bytes.
        /// </summary>
        public void CopyPixelsToBuffer(SubsetBounds bounds, Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride, PixelType bufferPixelType,
                                       Int32Rect bufferRect, Int32Rect clipRect, DataMapping mapping)
        {
            var bytes = new byte[bufferSize];
            Marshal.Copy(buffer, bytes, 0, bufferSize);
            this.CopyPixelsToArray(bounds, sourceRect, bytes, stride, 0, bufferPixelType, bufferRect, clipRect, mapping, BoundsOrigin.Origin);
            Marshal.Copy(bytes, 0, buffer, bufferSize);
        }

        /// <summary>
        /// Writes bufferRect of the buffer into the plane at the bounds' start, from its X and Y
        /// (or targetRect's, when given); the buffer holds pixels of the document's type.
        /// </summary>
        public void CopyPixelsFromBuffer(SubsetBounds bounds, Int32Rect targetRect, IntPtr buffer, int bufferSize, int stride, PixelType bufferPixelType,
                                         Int32Rect bufferRect)
        {
            if (bufferPixelType != this.PixelType)
            {
                throw new NotSupportedException(bufferPixelType.ToString());
            }

            var target = targetRect.IsEmpty ? new Int32Rect(bounds.StartX, bounds.StartY, bufferRect.Width, bufferRect.Height) : targetRect;
            var pixelBytes = bufferPixelType.GetBytesPerPixel();
            var bytes = new byte[bufferSize];
            Marshal.Copy(buffer, bytes, 0, bufferSize);
            var document = this.ContainerDocument;
            for (var y = 0; y < target.Height; y++)
            {
                Array.Copy(bytes, ((bufferRect.Y + y) * stride) + (bufferRect.X * pixelBytes), document.Pixels,
                    document.GetPixelIndex(target.X, target.Y + y, bounds.StartZ, bounds.StartC, bounds.StartT), target.Width * pixelBytes);
            }
        }
    }

    /// <summary>
    /// A pixel size as a distance, in micrometres.
    /// </summary>
    public partial class DistanceUnitItem : ScalingItem
    {
        public DistanceUnitItem(double micrometers)
            : base(micrometers)
        {
        }

        public double TotalMicrometers => this.Value;
    }

    /// <summary>
    /// A pixel size as a multiple of another dimension's pixel size.
    /// </summary>
    public class PixelUnitItem : ScalingItem
    {
        public PixelUnitItem(double pixels)
            : base(pixels)
        {
        }
    }

    public partial class Scaling
    {
        public bool HasScalingForDimension(ImageDimension dimension) => this[dimension] != null;
    }

    public partial class ImageMetadata
    {
        public DisplaySetting DisplaySetting { get; set; } = new DisplaySetting();
    }
}

namespace Zenlelio.Micro.Imaging.View
{
    public class ChannelSettingCollection : ObservableCollection<ChannelSetting>
    {
    }

    public partial class ChannelSetting
    {
        public string Id { get; set; }
    }
}
