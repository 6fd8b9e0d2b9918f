// Stand-in for the volume rendering engine's core: the data reader and logger contracts it calls
// back, the transfer-function contract, render modes, and the controller that runs the renderer
// in a window.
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
        SINGLE,
        ColorAndTransparency,
        ITFOverride
    }

    public enum RenderMode
    {
        MaximumIntensity,
        MAXIMUM_INTENSITY_PROJECTION,
        MaximumIntensityProjection = MAXIMUM_INTENSITY_PROJECTION,
        Isosurface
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
    /// keeps the window handle and hands it back as the render window, renders at the size of the
    /// window's control when there is one, and keeps the interactor, the cursor and whether data
    /// loading and online rendering are held.
    /// </summary>
    public partial class EveController
    {
        private IntPtr windowHandle;

        public EveController(EveModel model, GpuProperties gpuProperties, bool isOffline, RenderPath renderPath)
        {
            this.Model = model;
            this.GpuProperties = gpuProperties;
            this.RenderPath = renderPath;
            model.Controller = this;
        }

        public EveModel Model { get; }

        public GpuProperties GpuProperties { get; }

        public RenderPath RenderPath { get; }

        public bool IsRunning { get; private set; }

        public Interactor ActiveInteractor { get; set; }

        public System.Windows.Forms.Cursor Cursor { get; private set; }

        public bool IsOnlineRenderingSuspended { get; private set; }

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
            var size = System.Windows.Forms.Control.FromHandle(this.windowHandle)?.ClientSize ?? Size.Empty;
            this.Model.RenderSettings.RenderWidth = size.Width;
            this.Model.RenderSettings.RenderHeight = size.Height;
            return new RenderWindow(this.windowHandle);
        }

        public void shutdown()
        {
            this.IsRunning = false;
        }

        public void setCursor(System.Windows.Forms.Cursor cursor)
        {
            this.Cursor = cursor;
        }

        /// <summary>
        /// What lies under the view's pixel. The stand-in draws nothing, so nothing is hit.
        /// </summary>
        public PickingResult getPickingInfo(int x, int y)
        {
            return new PickingResult();
        }

        /// <summary>
        /// The view as a bitmap of the render size; the stand-in's is blank.
        /// </summary>
        public Bitmap getFullScreenshot()
        {
            return new Bitmap(this.Model.RenderSettings.RenderWidth, this.Model.RenderSettings.RenderHeight);
        }

        public void pauseDataloading()
        {
            this.Model.PauseLoading();
        }

        public void resumeDataloading()
        {
            this.Model.ResumeLoading();
        }

        public void SuspendOnlineRendering()
        {
            this.IsOnlineRenderingSuspended = true;
        }

        /// <summary>
        /// Lets the view render again; the stand-in has no frame to redraw.
        /// </summary>
        public void ResumeOnlineRendering(bool redraw)
        {
            this.IsOnlineRenderingSuspended = false;
        }
    }
}
