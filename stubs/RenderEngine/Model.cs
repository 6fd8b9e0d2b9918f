// Stand-in for the volume rendering engine's model (arivis.eve.model, arivis.eve.data): the data
// loaded, its channels, slices, camera, light, scene geometry and render settings, and the changes
// it reports. It keeps the values it is given and hands them back.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace arivis.eve.data
{
    /// <summary>
    /// The size of the data the model holds.
    /// </summary>
    public class DataSource
    {
        public int SizeX { get; set; }

        public int SizeY { get; set; }

        public int SizeZ { get; set; }

        public int SizeMax => Math.Max(this.SizeX, Math.Max(this.SizeY, this.SizeZ));
    }

    public struct BlockSize
    {
        public BlockSize(int x, int y, int z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public int X { get; }

        public int Y { get; }

        public int Z { get; }
    }
}

namespace arivis.eve.model
{
    using arivis.eve.data;

    public enum DataQualitySetting
    {
        High,
        Custom
    }

    public enum SliceRenderMode
    {
        Solid,
        Grid,
        Intersection,
        CrossSection,
        Translucent
    }

    public enum SliceOrientation
    {
        XYPlane,
        XZPlane,
        YZPlane
    }

    public enum ClipMode
    {
        ClipCube,
        ClipWedge
    }

    public enum SkewAxis
    {
        None,
        X,
        Y
    }

    /// <summary>
    /// What changed in the model, as flags.
    /// </summary>
    [Flags]
    public enum EveModelChanges
    {
        None = 0,
        DataLoading = 1,
        DataSettingsChanged = 2,
        DataSettingChanged = DataSettingsChanged,
        UISettingsChanged = 4,
        CameraSettingsChanged = 8,
        GeometryData = 16,
        GeometryInstance = 32,
        GeometryInstances = GeometryInstance,
        VolumeData = 64,
        SlicingPosition = 128,
        SliceSelection = 256,
        DataSlices = 512,
        DataSettings = 1024,
        RENDER_SETTINGS = 2048,
        RenderSettingsAll = DataSettingsChanged | UISettingsChanged | CameraSettingsChanged | GeometryData | GeometryInstance
                            | SlicingPosition | SliceSelection | DataSlices | DataSettings | RENDER_SETTINGS
    }

    public class EveModelChangedEventArgs : EventArgs
    {
        public EveModelChangedEventArgs(EveModelChanges changes)
        {
            this.Changes = changes;
        }

        public EveModelChanges Changes { get; }

        public bool HasChange(EveModelChanges change)
        {
            return (this.Changes & change) != 0;
        }
    }

    /// <summary>
    /// How far loading has got, each from 0 to 1: the current time point, and the other time
    /// points fetched ahead.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(float progress, float progressPrefetch)
        {
            this.Progress = progress;
            this.ProgressPrefetch = progressPrefetch;
        }

        public float Progress { get; }

        public float ProgressPrefetch { get; }
    }

    public partial class EveModel
    {
        public EveModel(byte[] rib, IEveLogger logger, bool isOffline)
        {
            this.Rib = rib;
            this.Logger = logger;
            this.IsOffline = isOffline;
        }

        public event EventHandler<EveModelChangedEventArgs> EveModelChanged;

        public byte[] Rib { get; }

        public IEveLogger Logger { get; }

        public bool IsOffline { get; }

        public RenderSettings RenderSettings { get; } = new RenderSettings();

        public DataSource DataSource { get; } = new DataSource();

        public IDataReader DataReader { get; private set; }

        public bool IsDataModelActive { get; private set; }

        /// <summary>
        /// The controller that renders this model, set when the controller is made.
        /// </summary>
        public EveController Controller { get; internal set; }

        public Interactors Interactors { get; } = new Interactors();

        public bool IsInteractiveOperation { get; private set; }

        /// <summary>
        /// Takes the reader and its data set: the data size, one channel slot per channel and
        /// the volume's dimension.
        /// </summary>
        public void InitializeDataModel(IDataReader reader, DataSetProperties properties, bool resetChannels)
        {
            this.DataReader = reader;
            this.DataSource.SizeX = properties.Width;
            this.DataSource.SizeY = properties.Height;
            this.DataSource.SizeZ = properties.Depth;
            this.RenderSettings.VolumeDimension = new Vector3(properties.Width, properties.Height, properties.Depth);
            this.RenderSettings.Channels.Clear();
            for (var i = 0; i < properties.ChannelCount; i++)
            {
                this.RenderSettings.Channels.Add(new DataChannel());
            }
        }

        /// <summary>
        /// Tells the listeners what changed; the source is not used.
        /// </summary>
        public void RaiseModelChanges(EveModelChanges changes, object source = null)
        {
            this.EveModelChanged?.Invoke(this, new EveModelChangedEventArgs(changes));
        }

        public void StartInteractiveOperation()
        {
            this.IsInteractiveOperation = true;
        }

        public void EndInteractiveOperation()
        {
            this.IsInteractiveOperation = false;
        }

        /// <summary>
        /// A model for rendering offline, with a copy of this one's data and render settings.
        /// </summary>
        public EveModel CreateOfflineModel(bool shareGpuResources)
        {
            var offline = new EveModel(this.Rib, this.Logger, true);
            offline.InitializeDataModel(
                this.DataReader,
                new DataSetProperties { Width = this.DataSource.SizeX, Height = this.DataSource.SizeY, Depth = this.DataSource.SizeZ },
                true);
            this.CloneRenderSettings(offline, true);
            return offline;
        }

        /// <summary>
        /// Copies this model's render settings onto the target; with data settings, its channels
        /// and volume too.
        /// </summary>
        public void CloneRenderSettings(EveModel target, bool withDataSettings)
        {
            this.RenderSettings.CopyTo(target.RenderSettings, withDataSettings);
        }

        /// <summary>
        /// The stand-in keeps no GPU cache.
        /// </summary>
        public void ResetGPUCache()
        {
        }
    }

    public class RenderSettings
    {
        public DataSettings DataSettings { get; } = new DataSettings();

        public PerformanceSettings PerformanceSettings { get; } = new PerformanceSettings();

        public SceneGeometrySettings SceneGeometrySettings { get; } = new SceneGeometrySettings();

        public UISettings UI { get; } = new UISettings();

        public Camera Camera { get; } = new Camera();

        public Light Light { get; } = new Light();

        public Geometry Geometry { get; } = new Geometry();

        public RenderMode RenderMode { get; set; }

        public ClipMode ClipMode { get; set; }

        public int CurrentFrame { get; set; }

        public Vector3 PixelSize { get; set; } = Vector3.One;

        /// <summary>
        /// The scaling of a voxel, as given by the pixel size.
        /// </summary>
        public Vector3 VoxelScaling => this.PixelSize;

        public Vector3 VolumeDimension { get; set; }

        /// <summary>
        /// The depth of the volume in micrometres.
        /// </summary>
        public float DimensionUM_Z => this.VolumeDimension.Z * this.PixelSize.Z;

        public float ZScaling { get; set; } = 1f;

        public List<DataChannel> Channels { get; } = new List<DataChannel>();

        public DataSlice Slice1 { get; } = new DataSlice(1);

        public DataSlice Slice2 { get; } = new DataSlice(2);

        public DataSlice Slice3 { get; } = new DataSlice(3);

        public DataSlice SelectedSlice { get; private set; }

        public bool MomentumModeActive { get; set; }

        public bool UseInterleavedRaycasting { get; set; }

        public int MaxAccumulationCount { get; set; }

        public int MaxRayCountWithoutScissoring { get; set; }

        public bool UseOverrideItf { get; set; }

        public bool EnableRgbMaximumProjection { get; set; }

        /// <summary>
        /// The size of the picture the renderer draws, in pixels.
        /// </summary>
        public int RenderWidth { get; set; }

        public int RenderHeight { get; set; }

        /// <summary>
        /// Selects slice 0, 1 or 2 for dragging; any other index selects none.
        /// </summary>
        public void selectSlice(int index)
        {
            this.SelectedSlice = new[] { this.Slice1, this.Slice2, this.Slice3 }.ElementAtOrDefault(index);
        }

        public void resetMomentum()
        {
            this.MomentumModeActive = false;
        }

        internal void CopyTo(RenderSettings target, bool withDataSettings)
        {
            target.RenderMode = this.RenderMode;
            target.ClipMode = this.ClipMode;
            target.CurrentFrame = this.CurrentFrame;
            target.ZScaling = this.ZScaling;
            target.RenderWidth = this.RenderWidth;
            target.RenderHeight = this.RenderHeight;
            target.Camera.setCameraProperties(this.Camera.getCameraProperties());
            target.Camera.ProjectionFactor = this.Camera.ProjectionFactor;
            target.Light.Intensity = this.Light.Intensity;
            target.Light.SetDirection(this.Light.Azimuth, this.Light.Elongation);
            target.Light.Lightmode = this.Light.Lightmode;
            target.UI.CopyFrom(this.UI);
            target.Geometry.CopyFrom(this.Geometry);
            if (withDataSettings)
            {
                target.PixelSize = this.PixelSize;
                target.VolumeDimension = this.VolumeDimension;
                target.Channels.Clear();
                target.Channels.AddRange(this.Channels.Select(c => c.Copy()));
            }
        }
    }

    public class DataSettings
    {
        public DataQualitySetting DataQuality { get; set; }

        /// <summary>
        /// The memory a channel may take, in megabytes, with the custom quality.
        /// </summary>
        public int CustomQualityMB { get; set; }

        public SkewAxis SkewAxis { get; set; }

        public float SkewAngle { get; set; }

        public BlockSize OfflineVolumeSize { get; set; }
    }

    public class PerformanceSettings
    {
        public float InteractiveAccuracy { get; set; }

        public float InteractivePrecision { get; set; }

        public System.Drawing.Size? MaxRenderResolution { get; set; }
    }

    public class SceneGeometrySettings
    {
        public bool ShowGeometry { get; set; }

        public bool ClipGeometry { get; set; }

        public int LevelsOfTranslucency { get; set; }
    }

    /// <summary>
    /// One channel of the loaded data as the model renders it.
    /// </summary>
    public class DataChannel
    {
        public string Name { get; set; }

        public bool Visible { get; set; }

        public IntensityTransferFunction ITF { get; set; }

        public IntensityTransferFunction ITFOverride { get; set; }

        public CtfMapping CtfMapping { get; set; }

        public float MinIntensity { get; set; }

        public float MaxIntensity { get; set; }

        internal DataChannel Copy()
        {
            return (DataChannel)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// A clip plane. Its normal starts on an axis, by its orientation, and is turned by the two
    /// rotation angles (degrees) about the two rotation axes.
    /// </summary>
    public class DataSlice
    {
        private Vector3 originalNormal;

        public DataSlice(int id)
        {
            this.Id = id;
            this.originalNormal = id == 1 ? Vector3.UnitZ : id == 2 ? Vector3.UnitY : Vector3.UnitX;
        }

        /// <summary>
        /// The id picking reports for the slice: 1, 2 or 3.
        /// </summary>
        public int Id { get; }

        public bool Enabled { get; set; }

        public Color3 SliceColor { get; set; }

        public bool ClipNormal { get; set; }

        public bool ClipCounterNormal { get; set; }

        public bool OutlineVisible { get; set; }

        public SliceRenderMode RenderMode { get; set; }

        public bool ApplyClippingToVolumeRendering { get; set; }

        public Vector3 FirstRotationAxis { get; set; } = Vector3.UnitX;

        public Vector3 SecondRotationAxis { get; set; } = Vector3.UnitY;

        public float FirstRotationAngle { get; set; }

        public float SecondRotationAngle { get; set; }

        public bool AutomaticallyRecenterSlice { get; set; }

        public bool ValidateSlice { get; set; }

        public Vector3 Position { get; set; }

        public Vector3 Normal
        {
            get
            {
                var rotation = Matrix.RotationAxis(this.FirstRotationAxis, MathUtil.DegreesToRadians(this.FirstRotationAngle))
                               * Matrix.RotationAxis(this.SecondRotationAxis, MathUtil.DegreesToRadians(this.SecondRotationAngle));
                return Vector3.TransformNormal(this.originalNormal, rotation);
            }
        }

        public Vector3 Scaling { get; private set; } = Vector3.One;

        public void setOriginalSliceOrientation(SliceOrientation orientation)
        {
            this.originalNormal = orientation == SliceOrientation.XYPlane ? Vector3.UnitZ : orientation == SliceOrientation.XZPlane ? Vector3.UnitY : Vector3.UnitX;
        }

        public void updateScaling(Vector3 voxelScaling)
        {
            this.Scaling = voxelScaling;
        }
    }

    public class CameraProperties
    {
        public Vector3 Position { get; set; }

        public Vector3 Front { get; set; } = Vector3.ForwardLH;

        public Vector3 Up { get; set; } = Vector3.Up;

        public Matrix ModelTransformation { get; set; } = Matrix.Identity;

        internal CameraProperties Copy()
        {
            return (CameraProperties)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// The camera's view; the resets bring back the starting values. The model rotations turn the
    /// model transformation about the model's axes, by degrees.
    /// </summary>
    public class Camera
    {
        public CameraProperties Properties { get; private set; } = new CameraProperties();

        /// <summary>
        /// The projection angle as a fraction of the widest one.
        /// </summary>
        public float ProjectionFactor { get; set; }

        public float EyeSeparationFactor { get; set; }

        public float FocalLengthAdjustment { get; set; }

        public Vector3 Up => this.Properties.Up;

        public Vector3 Right => Vector3.Cross(this.Properties.Up, this.Properties.Front);

        public CameraProperties getCameraProperties()
        {
            return this.Properties.Copy();
        }

        public void setCameraProperties(CameraProperties properties)
        {
            this.Properties = properties.Copy();
        }

        public void RotateModelPitch(float angle)
        {
            this.RotateModel(Matrix.RotationX(MathUtil.DegreesToRadians(angle)));
        }

        public void RotateModelYaw(float angle)
        {
            this.RotateModel(Matrix.RotationY(MathUtil.DegreesToRadians(angle)));
        }

        public void RotateModelRoll(float angle)
        {
            this.RotateModel(Matrix.RotationZ(MathUtil.DegreesToRadians(angle)));
        }

        public void resetCamera()
        {
            var start = new CameraProperties();
            this.Properties.Position = start.Position;
            this.Properties.ModelTransformation = start.ModelTransformation;
        }

        public void resetLookat()
        {
            var start = new CameraProperties();
            this.Properties.Front = start.Front;
            this.Properties.Up = start.Up;
        }

        public void resetProjection()
        {
            this.ProjectionFactor = 0f;
        }

        private void RotateModel(Matrix rotation)
        {
            this.Properties.ModelTransformation = this.Properties.ModelTransformation * rotation;
        }
    }

    public enum Lightmode
    {
        Off,
        TwoSidedLightingWhenLit
    }

    /// <summary>
    /// The light: its strength and its direction as azimuth and elongation in degrees.
    /// </summary>
    public class Light
    {
        public float Intensity { get; set; }

        public Lightmode Lightmode { get; set; }

        public bool EnhancedUniform { get; set; }

        public float Azimuth { get; private set; }

        public float Elongation { get; private set; }

        public void SetDirection(float azimuth, float elongation)
        {
            this.Azimuth = azimuth;
            this.Elongation = elongation;
        }
    }

    /// <summary>
    /// The geometry shown in the scene. Added instances get ids from 4 on; picking reports 1 to 3
    /// for the clip slices.
    /// </summary>
    public class Geometry
    {
        private readonly List<GeometryInstance> instances = new List<GeometryInstance>();

        private int nextId = 4;

        public bool IsPropsDirty { get; private set; }

        public void addGeometryInstance(GeometryInstance instance)
        {
            instance.Id = this.nextId++;
            this.instances.Add(instance);
        }

        public void removeGeometryInstance(GeometryInstance instance)
        {
            this.instances.Remove(instance);
        }

        public void removeGeometryInstance(int index)
        {
            this.instances.RemoveAt(index);
        }

        /// <summary>
        /// The instance at the index, or null past the last one.
        /// </summary>
        public GeometryInstance getGeometryInstance(int index)
        {
            return this.instances.ElementAtOrDefault(index);
        }

        /// <summary>
        /// Marks the instances' properties to be read again on the next frame.
        /// </summary>
        public void SetPropsDirty()
        {
            this.IsPropsDirty = true;
        }

        internal void CopyFrom(Geometry source)
        {
            this.instances.Clear();
            this.instances.AddRange(source.instances);
            this.nextId = source.nextId;
        }
    }
}
