// Stand-in for the volume rendering engine's core: the data reader and logger contracts it calls
// back, the transfer-function contract, and the controller that runs the renderer in a window.
using System;
using System.Drawing;
using arivis.eve.model;
using arivis.eve.Rendering.Interfacing;
using SharpDX.WinForms;

namespace arivis.eve
{
    public enum EvePixelType
    {
        Gray8
    }

    public enum CtfMapping
    {
        SINGLE
    }

    public enum RenderMode
    {
        MAXIMUM_INTENSITY_PROJECTION
    }

    public class DataSetProperties
    {
        public int ChannelCount { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Depth { get; set; }

        public int FrameCount { get; set; }
    }

    /// <summary>
    /// The engine pulls its volume data through this: planes of one channel and frame, scaled to
    /// the size the engine asks for.
    /// </summary>
    public interface IDataReader
    {
        DataSetProperties GetDataSetProperties();

        int GetChannelCount();

        EvePixelType GetPixelType();

        double GetGlobalMinIntensityValue(int channel);

        double GetGlobalMaxIntensityValue(int channel);

        void ReadUInt8(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, byte[] targetBuffer);

        void ReadUInt16(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, ushort[] targetBuffer);

        void ReadUInt32(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, uint[] targetBuffer);

        void ReadSingle(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, float[] targetBuffer);
    }

    public interface IEveLogger
    {
        void logError(string message);

        void logDebug(string message);

        void logInfo(string message);
    }

    /// <summary>
    /// A 256-entry BGRA lookup the engine applies to a channel's 8-bit values.
    /// </summary>
    public interface IntensityTransferFunction
    {
        void applyITF(IntensityTransferFunction itf);

        IntensityTransferFunction getDeepCopy();

        byte[] getITFBuffer();
    }

    /// <summary>
    /// Runs the renderer for a model in the window it is given. The stand-in draws nothing: it
    /// keeps the window handle and hands it back as the render window.
    /// </summary>
    public class EveController
    {
        private IntPtr windowHandle;

        public EveController(EveModel model, GpuProperties gpuProperties, bool isOffline, RenderPath renderPath)
        {
            this.Model = model;
            this.GpuProperties = gpuProperties;
            this.RenderPath = renderPath;
        }

        public EveModel Model { get; }

        public GpuProperties GpuProperties { get; }

        public RenderPath RenderPath { get; }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// The stand-in's test measures nothing and hands back the profile's plain values.
        /// </summary>
        public static PerformanceProfile RunPerformanceTest(byte[] rib, IEveLogger logger)
        {
            return new PerformanceProfile();
        }

        public void initializeController(IntPtr parentHandle)
        {
            this.windowHandle = parentHandle;
        }

        public void initializeControllerDx(DRECT3D.DirectXHostWindow hostWindow)
        {
            this.windowHandle = hostWindow.Handle;
        }

        public RenderWindow startRenderer()
        {
            this.IsRunning = true;
            return new RenderWindow(this.windowHandle);
        }

        public void shutdown()
        {
            this.IsRunning = false;
        }
    }
}
