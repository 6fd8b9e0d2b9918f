// Stand-in for the host application's image scaling: the size of a pixel in each dimension,
// and the voxel sizes read from it.
using System.Collections.Generic;

namespace Zenlelio.Micro.Imaging
{
    public partial class ScalingItem
    {
        public ScalingItem(double value)
        {
            this.Value = value;
        }

        public double Value { get; }
    }

    public partial class Scaling
    {
        private readonly Dictionary<ImageDimension, ScalingItem> items = new Dictionary<ImageDimension, ScalingItem>();

        /// <summary>
        /// The scaling of the dimension, or null when it has none.
        /// </summary>
        public ScalingItem this[ImageDimension dimension]
        {
            get => this.items.TryGetValue(dimension, out var item) ? item : null;
            set => this.items[dimension] = value;
        }

        public Scaling Clone()
        {
            var clone = new Scaling();
            foreach (var item in this.items)
            {
                clone.items.Add(item.Key, item.Value);
            }

            return clone;
        }
    }

    public partial class VoxelSizes
    {
        public Scaling Scaling { get; set; }

        /// <summary>
        /// The scaling's value for the dimension, or 1 where there is none.
        /// </summary>
        public double GetVoxelSize(ImageDimension dimension)
        {
            return this.Scaling?[dimension]?.Value ?? 1d;
        }
    }

    public partial class ImageMetadata
    {
        public Scaling Scaling { get; set; } = new Scaling();
    }
}
