namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    using System;
    using System.Diagnostics;
    using System.Windows.Media;

    using Zenlelio.Micro.Imaging;

    using arivis.eve;
    using arivis.eve.support;

    using Color = System.Windows.Media.Color;

    /// <summary>
    /// An intensity transfer function implementation.
    /// </summary>
    internal sealed class EveIntensityTransferFunction : IntensityTransferFunction
    {
        #region Private Fields

        /// <summary>
        /// The ITF buffer.
        /// </summary>
        private byte[] itfBuffer;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="EveIntensityTransferFunction"/> class.
        /// </summary>
        internal EveIntensityTransferFunction()
        {
            // 256 intensities times 4 bytes (B, G, R, alpha), the layout BuildItf and BuildAtf
            // write.
            this.itfBuffer = new byte[256 * 4];
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the channel color.
        /// </summary>
        public Color ChannelColor { get; set; }

        /// <summary>
        /// Gets or sets the data mapping.
        /// </summary>
        public DataMapping DataMapping { get; set; }

        /// <summary>
        /// A value between 0 and 1 representing the intensity below which nothing is transmitted.
        /// </summary>
        public float LowerThreshold { get; set; }

        /// <summary>
        /// A value between 0 and 1 representing the transmitted strength,
        /// where 0 means no transmitted strength and 1 means maximum transmitted strength.
        /// </summary>
        public float Maximum { get; set; }

        /// <summary>
        /// A value between 0 and 1 representing the intensity range over which the transmitted strength rises to its maximum.
        /// </summary>
        public float Ramp { get; set; }

        /// <summary>
        /// Gets or sets the ctf mapping.
        /// </summary>
        public CtfMapping CtfMapping { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Applies the ITF.
        /// </summary>
        /// <param name="itf">The ITF.</param>
        void IntensityTransferFunction.applyITF(IntensityTransferFunction itf)
        {
            if (itf == null)
            {
                return;
            }

            // Any other IntensityTransferFunction implementation makes this cast throw
            // InvalidCastException. A null argument is ignored above.
            var other = (EveIntensityTransferFunction)itf;

            this.LowerThreshold = other.LowerThreshold;
            this.Ramp = other.Ramp;
            this.Maximum = other.Maximum;
            // The mapping objects are shared by reference. Only the ITF buffer is copied.
            this.CtfMapping = other.CtfMapping;
            this.DataMapping = other.DataMapping;
            this.ChannelColor = other.ChannelColor;
            this.CopyItfBuffer(itf.getITFBuffer());
        }

        /// <summary>
        /// Gets a deep copy of this itf.
        /// </summary>
        /// <returns>
        /// The <see cref="IntensityTransferFunction"/>.
        /// </returns>
        IntensityTransferFunction IntensityTransferFunction.getDeepCopy()
        {
            var result = new EveIntensityTransferFunction();
            result.LowerThreshold = this.LowerThreshold;
            result.Ramp = this.Ramp;
            result.Maximum = this.Maximum;
            result.CtfMapping = this.CtfMapping;
            result.DataMapping = this.DataMapping;
            result.ChannelColor = this.ChannelColor;
            result.CopyItfBuffer(((IntensityTransferFunction)this).getITFBuffer());
            return result;
        }

        /// <summary>
        /// Gets the ITF buffer.
        /// </summary>
        /// <returns>The buffer.</returns>
        byte[] IntensityTransferFunction.getITFBuffer()
        {
            // Returns the live array, not a copy. Writes by a caller change this ITF until a Build
            // method or CopyItfBuffer replaces or rewrites it.
            return this.itfBuffer;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the ATF (opacity mapping).
        /// </summary>
        internal void BuildAtf()
        {
            // E.g. LowerThreshold 0.2, Ramp 0.3 and Maximum 1 give low 51, high 127, max 255 and a
            // slope of about 3.36. Intensity 89 then gets alpha 127.
            var low = checked((int)(255f * this.LowerThreshold));
            // Capped at 255, so a ramp reaching past the top ends at the last intensity.
            var high = Math.Min(255, checked(low + (int)(255f * this.Ramp)));
            // A Maximum noticeably outside 0 to 1 throws OverflowException instead of wrapping.
            var max = checked((byte)(255f * this.Maximum));

            // With a zero ramp, high equals low and every intensity from low upward gets max, a
            // hard step.
            var slope = (high > low) ? ((max * 1.0f) / checked(high - low)) : 0f;
            for (var i = 0; i < 256; i = checked(i + 1))
            {
                var index = checked(i * 4);
                var alpha = (byte)0;
                if (i >= high)
                {
                    alpha = max;
                }
                else if (i > low)
                {
                    alpha = checked((byte)((i - low) * slope));
                }

                // Only the alpha byte is written. The color bytes stay as set by BuildItf or
                // BuildRainbowItf, so those must run first.
                this.itfBuffer[checked(index + 3)] = alpha;
            }
        }

        /// <summary>
        /// Builds the ITF for singe-colored channels.
        /// </summary>
        /// <param name="channelColor">The channel color.</param>
        internal void BuildItf(Color channelColor)
        {
            this.ChannelColor = channelColor;
            for (var i = 0; i < 256; i++)
            {
                var index = i * 4;
                // A linear ramp to the channel color, e.g. R 200 at intensity 128 gives 100.
                this.itfBuffer[index] = (byte)(channelColor.B * (i / 255.0f));
                this.itfBuffer[index + 1] = (byte)(channelColor.G * (i / 255.0f));
                this.itfBuffer[index + 2] = (byte)(channelColor.R * (i / 255.0f));
            }

            this.BuildAtf();
        }

        /// <summary>
        /// Builds the ITF for singe-colored channels with data mapping.
        /// </summary>
        /// <param name="channelColor">The channel color.</param>
        /// <param name="dataMapping">The data mapping.</param>
        internal void BuildItf(Color channelColor, DataMapping dataMapping)
        {
            this.ChannelColor = channelColor;
            this.DataMapping = dataMapping;
            var byteToByteTable = dataMapping.GetByteToByteTransformationTable();
            // Trace.Assert reports the problem but does not stop execution. A shorter table then
            // fails with IndexOutOfRangeException in the loop.
            Trace.Assert(byteToByteTable.Length == 256, "Unexpected length of byte-to-byte transformation table.");
            for (var i = 0; i < 256; i++)
            {
                var index = i * 4;
                this.itfBuffer[index] = (byte)(channelColor.B * (byteToByteTable[i] / 255.0f));
                this.itfBuffer[index + 1] = (byte)(channelColor.G * (byteToByteTable[i] / 255.0f));
                this.itfBuffer[index + 2] = (byte)(channelColor.R * (byteToByteTable[i] / 255.0f));
            }

            this.BuildAtf();
        }

        /// <summary>
        /// Builds the ITF for rainbow color mapping.
        /// </summary>
        internal void BuildRainbowItf()
        {
            // Replaces the buffer with a new array. Its alpha of 255 is then overwritten by
            // BuildAtf.
            this.itfBuffer = CreateRainbowLookup(0, 250, 256);
            this.BuildAtf();
        }

        /// <summary>
        /// Creates a rainbow lookup for the given hue range.
        /// </summary>
        /// <param name="hueRangeStart">The color wheel start value.</param>
        /// <param name="hueRangeEnd">The color wheel end value.</param>
        /// <param name="width">The width.</param>
        /// <returns>The rainbow lookup.</returns>
        private static byte[] CreateRainbowLookup(int hueRangeStart, int hueRangeEnd, int width)
        {
            var lookup = new byte[width * 4];

            for (var i = 0; i < width; i++)
            {
                // With width 256 and the range 0 to 250, index 128 gets hue 125 and index 255 gets
                // 249, so the end of the range is never reached.
                var hue = hueRangeStart + (int)(((float)i / width) * (hueRangeEnd - hueRangeStart));
                System.Drawing.Color rgbhue = Utilities.HSLtoRGB(hue, 1.0f, 0.5f);
                var index = i * 4;
                lookup[index] = rgbhue.B;
                lookup[index + 1] = rgbhue.G;
                lookup[index + 2] = rgbhue.R;
                lookup[index + 3] = 255;
            }

            return lookup;
        }

        /// <summary>
        /// Copies the ITF buffer.
        /// </summary>
        /// <param name="source">The source to copy from.</param>
        private void CopyItfBuffer(byte[] source)
        {
            // A new array each time, so an ITF still holding the old buffer is not affected. The
            // source must hold at least 1024 bytes.
            this.itfBuffer = new byte[256 * 4];
            for (var i = 0; i < 256 * 4; i++)
            {
                this.itfBuffer[i] = source[i];
            }
        }
        #endregion
    }
}
