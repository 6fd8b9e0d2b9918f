// Stand-in for the scene engine's volume data interfaces and transfer data (arivis.amber.data).
using System;
using SharpDX;

namespace arivis.amber.data
{
    public enum DataType
    {
        byteType,
        shortType,
        floatType
    }

    public static class DataTypeExtensions
    {
        public static int SizeInBytes(this DataType type)
        {
            return type == DataType.byteType ? 1 : type == DataType.shortType ? 2 : 4;
        }
    }

    /// <summary>
    /// Volume data the engine reads from: one block of voxels per channel and time point.
    /// </summary>
    public interface IDataSource
    {
        DataType DataType { get; }

        int ChannelCount { get; }

        int TimepointCount { get; }

        Vector3 Spacing { get; }

        Int3 Offset { get; }

        Int3 Size { get; }

        void Read(DataSourceRequest request);
    }

    public class DataRegion
    {
        public DataRegion(Int3 offset, Int3 size)
        {
            this.Size = size;
        }

        public Int3 Size { get; }
    }

    public class RequestResult
    {
        public RequestResult(IntPtr dataPointer)
        {
            this.DataPointer = dataPointer;
        }

        public IntPtr DataPointer { get; }
    }

    /// <summary>
    /// Asks a data source for one region of one channel at one time point, written to Result.
    /// </summary>
    public class DataSourceRequest
    {
        public DataSourceRequest(DataRegion readRegion, int channel, int timepoint, RequestResult result)
        {
            this.ReadRegion = readRegion;
            this.Channel = channel;
            this.Timepoint = timepoint;
            this.Result = result;
        }

        public DataRegion ReadRegion { get; }

        public int Channel { get; }

        public int Timepoint { get; }

        public RequestResult Result { get; }
    }

    /// <summary>
    /// Opacity and colour of one channel, sampled over an intensity range.
    /// </summary>
    public class ColorTransferData
    {
        private ColorTransferData(float minIntensity, float maxIntensity, float[] opacities, LinearColor3[] colors)
        {
            this.MinIntensity = minIntensity;
            this.MaxIntensity = maxIntensity;
            this.Opacities = opacities;
            this.Colors = colors;
        }

        public float MinIntensity { get; }

        public float MaxIntensity { get; }

        public float[] Opacities { get; }

        public LinearColor3[] Colors { get; }

        /// <summary>
        /// Opacity 0 up to the threshold, rising linearly over the ramp to the maximum, then held.
        /// </summary>
        public static Func<float, float> OpacityRamp(float threshold, float ramp, float maximum)
        {
            return intensity => intensity < threshold ? 0f
                : ramp <= 0f ? maximum
                : Math.Min(1f, (intensity - threshold) / ramp) * maximum;
        }

        /// <summary>
        /// Evaluates both functions at numSamples evenly spaced intensities from min to max.
        /// </summary>
        public static ColorTransferData Sample(Func<float, float> opacityFunction, Func<float, LinearColor3> colorFunction,
            float inMinIntensity, float inMaxIntensity, int numSamples)
        {
            var opacities = new float[numSamples];
            var colors = new LinearColor3[numSamples];
            for (int i = 0; i < numSamples; i++)
            {
                float intensity = inMinIntensity + (inMaxIntensity - inMinIntensity) * i / Math.Max(1, numSamples - 1);
                opacities[i] = opacityFunction(intensity);
                colors[i] = colorFunction(intensity);
            }

            return new ColorTransferData(inMinIntensity, inMaxIntensity, opacities, colors);
        }
    }
}
