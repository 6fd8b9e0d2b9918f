// Stand-in for the host application's data mapping: the Low and High of a channel's display,
// as fractions of the pixel type's range, which map its values to 8 bits, telling of their changes.
using System;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.Imaging
{
    public partial class DataMapping : BindableObject
    {
        private double low;

        private double high = 1d;

        public double Low { get => this.low; set => this.Set(ref this.low, value); }

        public double High { get => this.high; set => this.Set(ref this.high, value); }

        /// <summary>
        /// The 8-bit value of each 8-bit value.
        /// </summary>
        public byte[] GetByteToByteTransformationTable()
        {
            var table = new byte[256];
            for (var i = 0; i < table.Length; i++)
            {
                table[i] = this.MapToByte(i / 255.0);
            }

            return table;
        }

        /// <summary>
        /// Low and below give 0, High and above 255, linearly between them.
        /// </summary>
        internal byte MapToByte(double fraction)
        {
            if (this.High <= this.Low)
            {
                return fraction >= this.High ? byte.MaxValue : byte.MinValue;
            }

            var scaled = (fraction - this.Low) / (this.High - this.Low);
            return (byte)Math.Round(Math.Max(0d, Math.Min(1d, scaled)) * 255d);
        }
    }
}

namespace Zenlelio.Micro.Imaging.View
{
    public partial class ChannelSetting : DataMapping, ICloneable
    {
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
