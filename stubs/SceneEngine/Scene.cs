// Stand-in for the scene engine's controller, volumes and outlines (arivis.amber, .contracts,
// .scene, .desktop.Tools). It keeps the volumes, transforms, poses and colour data it is given and
// renders blank bitmaps; it draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using arivis.amber.contracts;
using arivis.amber.data;
using arivis.amber.scene;
using SharpDX;

namespace arivis.amber
{
    public static class Factory
    {
        public static ILogProvider LogProvider { get; set; }

        public static IController CreateController(object settings)
        {
            return new SceneController();
        }
    }

    internal sealed class SceneController : IController, IVolumeCommands
    {
        private readonly List<IVolume> volumes = new List<IVolume>();
        private int suspendCount;

        public event EventHandler<desktop.Tools.SceneManipulatedEventArgs> SceneManipulated;

        public IVolumeCommands VolumeCommands => this;

        public SceneState SceneState { get; } = new SceneState();

        public CameraState CameraState { get; } = new CameraState();

        public RenderState RenderState { get; } = new RenderState();

        public IntPtr RenderTarget { get; private set; }

        public void SetRenderTarget(IntPtr windowHandle) => this.RenderTarget = windowHandle;

        public Task ClearScene()
        {
            this.volumes.Clear();
            return Task.CompletedTask;
        }

        public Task<IVolume> AddVolume(IDataSource dataSource, Transform transform)
        {
            IVolume volume = new Volume(dataSource) { Transform = transform };
            this.volumes.Add(volume);
            return Task.FromResult(volume);
        }

        public IDisposable SuspendLiveUpdate()
        {
            this.suspendCount++;
            return new Resume(this);
        }

        public void ChangeSceneState(Action<SceneState> change) => change(this.SceneState);

        public void ChangeCameraState(Action<CameraState> change) => change(this.CameraState);

        public void ChangeRenderState(Action<RenderState> change) => change(this.RenderState);

        public Task<Bitmap> RenderBitmap(int quality, int width, int height)
        {
            return Task.FromResult(new Bitmap(width, height, PixelFormat.Format32bppArgb));
        }

        public void SetBrightness(IVolume volume, float brightness) => ((Volume)volume).Brightness = brightness;

        public void SetVisibleChannels(IVolume volume, int[] channels, bool immediate) => ((Volume)volume).VisibleChannels = channels;

        public void SetTransform(IVolume volume, Transform transform) => ((Volume)volume).Transform = transform;

        public void SetColorTransferData(IVolume volume, int channel, ColorTransferData data) => ((Volume)volume).ColorTransferData[channel] = data;

        public void SetOutlineStyle(IVolume volume, OutlineStyle style) => ((Volume)volume).OutlineStyle = style;

        public void Dispose()
        {
            this.volumes.Clear();
        }

        private sealed class Resume : IDisposable
        {
            private SceneController owner;

            public Resume(SceneController owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                if (this.owner != null)
                {
                    this.owner.suspendCount--;
                    this.owner = null;
                }
            }
        }

        private sealed class Volume : IVolume
        {
            public Volume(IDataSource dataSource)
            {
                this.DataSource = dataSource;
            }

            public IDataSource DataSource { get; }

            public Transform Transform { get; set; }

            public float Brightness { get; set; } = 1f;

            public int[] VisibleChannels { get; set; }

            public OutlineStyle OutlineStyle { get; set; }

            public Dictionary<int, ColorTransferData> ColorTransferData { get; } = new Dictionary<int, ColorTransferData>();
        }
    }

    public class SceneState
    {
        public Pose Pose { get; set; } = Pose.Identity;

        public Vector3 Scale { get; set; } = Vector3.One;
    }

    public class CameraState
    {
        public Pose Pose { get; set; } = Pose.Identity;
    }

    public class RenderState
    {
        public LinearColor3 BackgroundColor { get; set; }
    }
}

namespace arivis.amber.contracts
{
    /// <summary>
    /// Drives one 3D scene: its volumes, the scene, camera and render state, and bitmap renders.
    /// </summary>
    public interface IController : IDisposable
    {
        /// <summary>
        /// Raised when the user drags, turns or zooms in the scene's window.
        /// </summary>
        event EventHandler<desktop.Tools.SceneManipulatedEventArgs> SceneManipulated;

        IVolumeCommands VolumeCommands { get; }

        SceneState SceneState { get; }

        /// <summary>
        /// The window the scene is drawn into and takes its mouse input from.
        /// </summary>
        void SetRenderTarget(IntPtr windowHandle);

        Task ClearScene();

        Task<IVolume> AddVolume(IDataSource dataSource, Transform transform);

        /// <summary>
        /// Holds back scene updates until the returned object is disposed.
        /// </summary>
        IDisposable SuspendLiveUpdate();

        void ChangeSceneState(Action<SceneState> change);

        void ChangeCameraState(Action<CameraState> change);

        void ChangeRenderState(Action<RenderState> change);

        Task<Bitmap> RenderBitmap(int quality, int width, int height);
    }

    public interface IVolumeCommands
    {
        void SetBrightness(IVolume volume, float brightness);

        void SetVisibleChannels(IVolume volume, int[] channels, bool immediate);

        void SetTransform(IVolume volume, Transform transform);

        void SetColorTransferData(IVolume volume, int channel, ColorTransferData data);

        void SetOutlineStyle(IVolume volume, OutlineStyle style);
    }
}

namespace arivis.amber.scene
{
    public enum LineStyle
    {
        Solid,
        Dashed,
        Invisible
    }

    public class OutlineStyle
    {
        public OutlineStyle(System.Drawing.Color color, float width, LineStyle lineStyle)
        {
            this.Color = color;
            this.Width = width;
            this.LineStyle = lineStyle;
        }

        public System.Drawing.Color Color { get; }

        public float Width { get; }

        public LineStyle LineStyle { get; }
    }

    /// <summary>
    /// A volume placed in the scene.
    /// </summary>
    public interface IVolume
    {
        IDataSource DataSource { get; }

        Transform Transform { get; }

        float Brightness { get; }

        int[] VisibleChannels { get; }

        OutlineStyle OutlineStyle { get; }
    }
}

namespace arivis.amber.desktop.Tools
{
    /// <summary>
    /// One step of a user's drag, turn or zoom: deltas to apply on top of the current state.
    /// </summary>
    public class SceneManipulatedEventArgs : EventArgs
    {
        public SceneManipulatedEventArgs(Transform rotateDelta, Transform translateDelta, float scaleFactor)
        {
            this.RotateDelta = rotateDelta;
            this.TranslateDelta = translateDelta;
            this.ScaleFactor = scaleFactor;
        }

        public Transform RotateDelta { get; }

        public Transform TranslateDelta { get; }

        public float ScaleFactor { get; }
    }
}
