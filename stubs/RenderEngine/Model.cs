// Stand-in for the volume rendering engine's model (arivis.eve.model, arivis.eve.data,
// arivis.eve.diva.core): the data loaded, its channels, slices, camera and render settings. It
// keeps the values it is given and hands them back.
using System;
using System.Collections.Generic;
using SharpDX;

namespace arivis.eve.diva.core
{
    public enum DataQualitySetting
    {
        High
    }
}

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
}

namespace arivis.eve.model
{
    using arivis.eve.data;
    using arivis.eve.diva.core;

    public enum SliceRenderMode
    {
        Solid,
        Grid,
        Intersection,
        CrossSection,
        Translucent
    }

    public class EveModel
    {
        public EveModel(byte[] rib, IEveLogger logger, bool isOffline)
        {
            this.Rib = rib;
            this.Logger = logger;
        }

        public byte[] Rib { get; }

        public IEveLogger Logger { get; }

        public RenderSettings RenderSettings { get; } = new RenderSettings();

        public DataSource DataSource { get; } = new DataSource();

        public IDataReader DataReader { get; private set; }

        public bool IsDataModelActive { get; private set; }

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

        public void SetDataModelActive()
        {
            this.IsDataModelActive = true;
        }

        public void SetDataModelInactive()
        {
            this.IsDataModelActive = false;
        }
    }

    public class RenderSettings
    {
        public DataSettings DataSettings { get; } = new DataSettings();

        public Camera Camera { get; } = new Camera();

        public RenderMode RenderMode { get; set; }

        public int CurrentFrame { get; set; }

        public Vector3 PixelSize { get; set; } = Vector3.One;

        /// <summary>
        /// The scaling of a voxel, as given by the pixel size.
        /// </summary>
        public Vector3 VoxelScaling => this.PixelSize;

        public Vector3 VolumeDimension { get; set; }

        public List<DataChannel> Channels { get; } = new List<DataChannel>();

        public DataSlice Slice1 { get; } = new DataSlice(Vector3.UnitZ);

        public DataSlice Slice2 { get; } = new DataSlice(Vector3.UnitY);

        public DataSlice Slice3 { get; } = new DataSlice(Vector3.UnitX);
    }

    public class DataSettings
    {
        public DataQualitySetting DataQuality { get; set; }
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

        public float MinIntensity { get; set; }

        public float MaxIntensity { get; set; }
    }

    /// <summary>
    /// A clip plane; its normal is the axis it starts on.
    /// </summary>
    public class DataSlice
    {
        public DataSlice(Vector3 normal)
        {
            this.Normal = normal;
        }

        public bool Enabled { get; set; }

        public Color3 SliceColor { get; set; }

        public bool ClipNormal { get; set; }

        public bool ClipCounterNormal { get; set; }

        public bool OutlineVisible { get; set; }

        public SliceRenderMode RenderMode { get; set; }

        public bool ApplyClippingToVolumeRendering { get; set; }

        public float FirstRotationAngle { get; set; }

        public float SecondRotationAngle { get; set; }

        public Vector3 Position { get; set; }

        public Vector3 Normal { get; }

        public Vector3 Scaling { get; private set; } = Vector3.One;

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
    }

    /// <summary>
    /// The camera's view; the resets bring back the starting values. The stand-in holds no
    /// projection of its own.
    /// </summary>
    public class Camera
    {
        public CameraProperties Properties { get; } = new CameraProperties();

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
        }
    }
}
