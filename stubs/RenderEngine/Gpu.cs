// Stand-in for the volume rendering engine's GPU information, render paths, performance profile
// and the windows it renders into (arivis.eve.Rendering.Interfacing, DRECT3D, SharpDX.WinForms).
using System;
using System.Windows.Forms;

namespace arivis.eve.Rendering.Interfacing
{
    public enum RenderPath
    {
        DIRECTX,
        OPENGL
    }

    public class GpuProperties
    {
        public bool OGL33 { get; set; }

        public bool Barrier { get; set; }
    }

    /// <summary>
    /// The stand-in queries no GPU: it reports one with the features the renderer needs.
    /// </summary>
    public static class GpuPropertiesCollector
    {
        public static GpuProperties CollectBasicGpuInfo()
        {
            return new GpuProperties { OGL33 = true, Barrier = true };
        }

        public static GpuProperties CollectFullGpuInfo(byte[] rib, Control control)
        {
            return CollectBasicGpuInfo();
        }
    }

    /// <summary>
    /// The settings a performance test recommends. The stand-in's values are those of a
    /// mid-range card: a one-second test and 512 cubed voxels (in KB) per channel.
    /// </summary>
    public class PerformanceProfile
    {
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public long TimeElapsedDuringPerformanceAssessment { get; set; } = 1000;

        public int InteractivePrecision { get; set; } = 5;

        public float InteractiveAccuracy { get; set; } = 1f;

        public long MaxAmountOfMemoryPerChannel { get; set; } = 512L * 512 * 512 / 1024;

        public long MaxAmountOfTrianglesPerSurface { get; set; } = 1000000;
    }
}

namespace DRECT3D
{
    /// <summary>
    /// The window DirectX renders into, on a parent window; the stand-in creates no window and
    /// keeps the parent's handle.
    /// </summary>
    public class DirectXHostWindow
    {
        public DirectXHostWindow(IntPtr parentHandle)
        {
            this.Handle = parentHandle;
        }

        public IntPtr Handle { get; }
    }
}

namespace SharpDX.WinForms
{
    /// <summary>
    /// The window a started renderer draws into.
    /// </summary>
    public class RenderWindow
    {
        public RenderWindow(IntPtr handle)
        {
            this.Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
