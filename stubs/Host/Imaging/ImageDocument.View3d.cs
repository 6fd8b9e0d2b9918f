// Stand-in for the host application's image members the 3D view uses: the document's state flags,
// handedness, acquisition times and disposal, the accessor's blocks and acquisition time, the
// metadata a rendered image copies, a channel's automatic display mapping, and distances shown in
// a readable unit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.Imaging
{
    /// <summary>
    /// Named flags of a document's state, such as "AcquisitionRunning".
    /// </summary>
    public class ImageState
    {
        private readonly HashSet<string> flags = new HashSet<string>();

        public bool HasFlag(string flag) => this.flags.Contains(flag);
    }

    public partial class ImageDocument : IDisposable
    {
        public ImageState ImageState { get; } = new ImageState();

        public bool IsModified { get; set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// When each time point was acquired, by index.
        /// </summary>
        public List<DateTime> AcquisitionTimes { get; } = new List<DateTime>();

        /// <summary>
        /// X, Y and Z form a right-handed system unless the Z scaling is negative.
        /// </summary>
        public bool IsXyzRightHanded()
        {
            return (this.Metadata.Scaling?[ImageDimension.Z]?.Value ?? 1d) >= 0d;
        }

        public void Dispose()
        {
            this.IsDisposed = true;
        }
    }

    /// <summary>
    /// The pixels in memory are one block that covers the whole bounds.
    /// </summary>
    public partial class ImageSubBlockCollection : IEnumerable<ImageSubBlock>
    {
        public IEnumerator<ImageSubBlock> GetEnumerator()
        {
            return Enumerable.Repeat(new ImageSubBlock(), this.TotalMemorySize > 0 ? 1 : 0).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public partial class ImageAccessor
    {
        /// <summary>
        /// CopyPixelsFromBuffer that leaves the pixels outside a given clipRect (in buffer
        /// coordinates) as they are.
        /// </summary>
        public void CopyPixelsFromBuffer(SubsetBounds bounds, Int32Rect targetRect, IntPtr buffer, int bufferSize, int stride, PixelType bufferPixelType,
                                         Int32Rect bufferRect, Int32Rect clipRect)
        {
            if (!clipRect.IsEmpty)
            {
                var x = Math.Max(bufferRect.X, clipRect.X);
                var y = Math.Max(bufferRect.Y, clipRect.Y);
                var width = Math.Min(bufferRect.X + bufferRect.Width, clipRect.X + clipRect.Width) - x;
                var height = Math.Min(bufferRect.Y + bufferRect.Height, clipRect.Y + clipRect.Height) - y;
                if (width <= 0 || height <= 0)
                {
                    return;
                }

                var target = targetRect.IsEmpty ? new Int32Rect(bounds.StartX, bounds.StartY, bufferRect.Width, bufferRect.Height) : targetRect;
                targetRect = new Int32Rect(target.X + x - bufferRect.X, target.Y + y - bufferRect.Y, width, height);
                bufferRect = new Int32Rect(x, y, width, height);
            }

            this.CopyPixelsFromBuffer(bounds, targetRect, buffer, bufferSize, stride, bufferPixelType, bufferRect);
        }

        /// <summary>
        /// When the first time point of the bounds was acquired; the default time when the
        /// document has none for it.
        /// </summary>
        public DateTime AcquisitionTime => this.ContainerDocument.AcquisitionTimes.ElementAtOrDefault(this.Bounds.StartT);
    }

    /// <summary>
    /// The metadata store a document's metadata is.
    /// </summary>
    public abstract class ImageMetadataStore
    {
        public abstract ImageMetadata Clone();
    }

    public partial class ImageMetadata : ImageMetadataStore
    {
        public Dictionary<string, string> RawCodecTags { get; set; } = new Dictionary<string, string>();

        public List<string> Views { get; } = new List<string>();

        public List<string> Layers { get; } = new List<string>();

        public override ImageMetadata Clone()
        {
            var clone = new ImageMetadata();
            clone.Merge(this);
            clone.Scaling = this.Scaling?.Clone();
            return clone;
        }

        /// <summary>
        /// Takes over the other metadata's values where it has them.
        /// </summary>
        public void Merge(ImageMetadata other)
        {
            this.Scaling = other.Scaling ?? this.Scaling;
            this.DisplaySetting = other.DisplaySetting ?? this.DisplaySetting;
            this.RawCodecTags = other.RawCodecTags == null ? this.RawCodecTags : new Dictionary<string, string>(other.RawCodecTags);
            this.Views.AddRange(other.Views);
            this.Layers.AddRange(other.Layers);
            this.Information.Image.OriginalCompressionMethod = other.Information.Image.OriginalCompressionMethod ?? this.Information.Image.OriginalCompressionMethod;
            foreach (var setting in other.Information.ViewerSettings)
            {
                this.Information.ViewerSettings[setting.Key] = setting.Value;
            }
        }
    }

    public partial class ImageInformation
    {
        public Dictionary<string, string> ViewerSettings { get; } = new Dictionary<string, string>();
    }

    public partial class ImageInformationImage
    {
        public ImageDimensionsInformation Dimensions { get; private set; } = new ImageDimensionsInformation();

        /// <summary>
        /// Forgets the source's compression and dimension information.
        /// </summary>
        public void Clear()
        {
            this.OriginalCompressionMethod = null;
            this.Dimensions = new ImageDimensionsInformation();
        }
    }

    public class ImageDimensionsInformation
    {
        public TimeDimensionInformation T { get; } = new TimeDimensionInformation();
    }

    /// <summary>
    /// When the time series started, and each time point's offset from then in seconds.
    /// </summary>
    public class TimeDimensionInformation
    {
        public DateTime StartTime { get; set; }

        public TimePositions Positions { get; } = new TimePositions();
    }

    public class TimePositions
    {
        public PositionList List { get; } = new PositionList();
    }

    public class PositionList
    {
        public IReadOnlyList<double> Values { get; private set; } = new double[0];

        public void SetValues(IEnumerable<double> values)
        {
            this.Values = values.ToArray();
        }
    }

    public enum DistanceUnitFormat
    {
        Nanometers,
        Micrometers,
        Millimeters,
        Meters
    }

    /// <summary>
    /// A value in a unit, with the unit's short text.
    /// </summary>
    public struct FormattedDistance
    {
        public FormattedDistance(double value, string unitText)
        {
            this.Value = value;
            this.UnitText = unitText;
        }

        public double Value { get; }

        public string UnitText { get; }
    }

    public partial class DistanceUnitItem
    {
        private static readonly string[] UnitTexts = { "nm", "µm", "mm", "m" };

        public DistanceUnitFormat DefaultUnitFormat { get; set; } = DistanceUnitFormat.Micrometers;

        /// <summary>
        /// The unit in which the distance reads from 1 to below 1000 (nanometres below that,
        /// metres above).
        /// </summary>
        public DistanceUnitFormat SuggestedUnitFormat
        {
            get
            {
                var format = DistanceUnitFormat.Nanometers;
                while (format < DistanceUnitFormat.Meters && Math.Abs(this.In(format)) >= 1000d)
                {
                    format++;
                }

                return format;
            }
        }

        /// <summary>
        /// The distance in the default unit.
        /// </summary>
        public FormattedDistance FormattedValue => new FormattedDistance(this.In(this.DefaultUnitFormat), UnitTexts[(int)this.DefaultUnitFormat]);

        public static DistanceUnitItem FromMicrometers(double micrometers)
        {
            return new DistanceUnitItem(micrometers);
        }

        private double In(DistanceUnitFormat format)
        {
            return this.TotalMicrometers * 1000d / Math.Pow(1000d, (int)format);
        }
    }
}

namespace Zenlelio.Micro.Imaging.View
{
    public partial class ChannelSetting
    {
        private ImageAccessor currentImageAccessor;

        public PixelType PixelType { get; set; }

        public bool IsAutoApplyEnabled { get; set; }

        public void SetCurrentImageAccessor(ImageAccessor accessor)
        {
            this.currentImageAccessor = accessor;
        }

        /// <summary>
        /// Sets Low and High to the lowest and highest value of the current accessor's first
        /// channel, as fractions of the pixel type's range.
        /// </summary>
        public void ForceSynchronousAutoApply()
        {
            var document = this.currentImageAccessor.ContainerDocument;
            var bounds = this.currentImageAccessor.Bounds;
            var fullScale = (1 << document.PixelType.GetComponentBitCount()) - 1d;
            var values = (
                from t in Enumerable.Range(bounds.StartT, bounds.SizeT)
                from z in Enumerable.Range(bounds.StartZ, bounds.SizeZ)
                from y in Enumerable.Range(bounds.StartY, bounds.SizeY)
                from x in Enumerable.Range(bounds.StartX, bounds.SizeX)
                let index = document.GetPixelIndex(x, y, z, bounds.StartC, t)
                select document.PixelType == PixelType.Gray16 ? BitConverter.ToUInt16(document.Pixels, index) : document.Pixels[index]).ToList();
            this.Low = values.Min() / fullScale;
            this.High = values.Max() / fullScale;
        }
    }
}
