// Stand-in for the host application's image pixels: pixel types, subset bounds (a range in X, Y,
// Z, channel C and time T) and an image document that holds its pixels in memory.
using System.Collections.Generic;

namespace Zenlelio.Micro.Imaging
{
    public enum PixelType
    {
        Gray8,
        Gray16,
        Rgb32,
        Bgra8888,
        Gray32Float
    }

    public static class PixelTypeExtensions
    {
        public static int GetComponentBitCount(this PixelType pixelType)
        {
            return pixelType == PixelType.Gray16 ? 16 : pixelType == PixelType.Gray32Float ? 32 : 8;
        }

        internal static int GetBytesPerPixel(this PixelType pixelType)
        {
            return pixelType == PixelType.Rgb32 || pixelType == PixelType.Bgra8888 ? 4 : pixelType.GetComponentBitCount() / 8;
        }
    }

    /// <summary>
    /// A start and a size in each dimension; every size is 1 unless set.
    /// </summary>
    public partial class SubsetBounds
    {
        public int StartX { get; set; }

        public int StartY { get; set; }

        public int StartZ { get; set; }

        public int StartC { get; set; }

        public int StartT { get; set; }

        public int SizeX { get; set; } = 1;

        public int SizeY { get; set; } = 1;

        public int SizeZ { get; set; } = 1;

        public int SizeC { get; set; } = 1;

        public int SizeT { get; set; } = 1;

        public SubsetBounds Clone()
        {
            return (SubsetBounds)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return string.Format(
                "X {0}+{1}, Y {2}+{3}, Z {4}+{5}, C {6}+{7}, T {8}+{9}",
                this.StartX, this.SizeX, this.StartY, this.SizeY, this.StartZ, this.SizeZ, this.StartC, this.SizeC, this.StartT, this.SizeT);
        }
    }

    /// <summary>
    /// Bounds are equal when every start and size is.
    /// </summary>
    public sealed class SubsetBoundsEqualityComparer : IEqualityComparer<SubsetBounds>
    {
        public static SubsetBoundsEqualityComparer DefaultInstance { get; } = new SubsetBoundsEqualityComparer();

        public bool Equals(SubsetBounds x, SubsetBounds y)
        {
            return ReferenceEquals(x, y) || (x != null && y != null && x.ToString() == y.ToString());
        }

        public int GetHashCode(SubsetBounds obj)
        {
            return obj.ToString().GetHashCode();
        }
    }

    public partial class ImageDocument
    {
        public ImageDocument()
            : this(PixelType.Gray8, new SubsetBounds())
        {
        }

        /// <summary>
        /// A document of the bounds' size, starting at 0 in every dimension, with all pixels 0.
        /// </summary>
        public ImageDocument(PixelType pixelType, SubsetBounds bounds)
        {
            this.PixelType = pixelType;
            this.Bounds = new SubsetBounds
            {
                SizeX = bounds.SizeX, SizeY = bounds.SizeY, SizeZ = bounds.SizeZ, SizeC = bounds.SizeC, SizeT = bounds.SizeT
            };
            this.Pixels = new byte[this.GetByteCount(this.Bounds)];
        }

        public PixelType PixelType { get; private set; }

        public SubsetBounds Bounds { get; private set; }

        /// <summary>
        /// The pixels, X running fastest, then Y, Z, C and T; 16-bit values are little-endian.
        /// </summary>
        public byte[] Pixels { get; private set; }

        public ImageAccessor CreateAccessor(SubsetBounds bounds = null)
        {
            return new ImageAccessor(this, (bounds ?? this.Bounds).Clone());
        }

        internal long GetByteCount(SubsetBounds bounds)
        {
            return (long)bounds.SizeX * bounds.SizeY * bounds.SizeZ * bounds.SizeC * bounds.SizeT * this.PixelType.GetBytesPerPixel();
        }

        /// <summary>
        /// The index of the pixel's first byte in <see cref="Pixels"/>.
        /// </summary>
        internal int GetPixelIndex(int x, int y, int z, int c, int t)
        {
            var b = this.Bounds;
            return ((((((t * b.SizeC) + c) * b.SizeZ + z) * b.SizeY) + y) * b.SizeX + x) * this.PixelType.GetBytesPerPixel();
        }
    }
}
