/*
 * Creates a render model and controller hosted inside a parent window, and loads reader data into
 * that model. The constructor builds the model from a key obtained through a service, resets its
 * camera, and creates the controller on a DirectX or OpenGL path. It then starts the renderer and
 * exposes the resulting window as Handle. LoadData freezes a reader and passes it to
 * LoadDataIntoEveModel, which deactivates the model, reinitializes it, sets up channels and voxel
 * sizes, and then reactivates it. Dispose uses Handle as a guard, so shutdown runs at most once.
 */
using System;
using System.Runtime.InteropServices;
using arivis.eve;
using arivis.eve.model;
using arivis.eve.Rendering.Interfacing;
using DRECT3D;
using SharpDX.WinForms;
using Zenlelio.Micro.Imaging;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal sealed class EveRenderer : IDisposable
    {

        #region Fields

        private readonly EveController controller;
        private readonly EveModel model;
        /// <summary>
        /// Static, so every renderer instance shares one hardware info service and hands it to its
        /// own logger.
        /// </summary>
        private static readonly IVideoHardwareInfoService VideoHardwareInfoService = new VideoHardwareInfoService();


        #endregion


        #region Constructors

        public EveRenderer(HandleRef parent, bool useDirectX)
        {
            var eveLogger = new EveLogger(VideoHardwareInfoService);

            // The null-conditional chain yields null when the service is not registered or either
            // call returns null; the result goes to EveModel unchanged.
            var rib = GetRibForEve();
            model = new EveModel(rib, eveLogger, false);
            model.RenderSettings.DataSettings.DataQuality = DataQualitySetting.High;
            // The camera, look-at and projection are reset before the controller is built on this
            // model.
            model.RenderSettings.Camera.resetCamera();
            model.RenderSettings.Camera.resetLookat();
            model.RenderSettings.Camera.resetProjection();

            var props = GpuPropertiesCollector.CollectBasicGpuInfo();
            controller = new EveController(model, props, false,
                useDirectX ? RenderPath.DIRECTX : RenderPath.OPENGL);

            // The DirectX path wraps the parent handle in a host window, while the OpenGL path
            // initializes on the raw handle; the RenderPath given to the controller matches the
            // branch taken here.
            if (useDirectX)
            {
                var directX = new DirectXHostWindow(parent.Handle);
                controller.initializeControllerDx(directX);
            }
            else
            {
                controller.initializeController(parent.Handle);
            }
            var window = controller.startRenderer();


            // A non-null Handle marks a running renderer; Dispose clears it to make later calls
            // no-ops.
            Handle = new HandleRef(window, window.Handle);
        }
        #endregion


        #region Properties

        public EveController Controller
        {
            get { return controller; }
        }


        public HandleRef? Handle { get; private set; }


        public EveModel Model
        {
            get { return model; }
        }
        #endregion


        #region Methods

        /// <summary>
        /// A null reader returns without touching the model, so previously loaded data stays in
        /// place. The model is set inactive before reinitialization and reactivated only after
        /// channels, frame and scaling are all set.
        /// </summary>
        public static void LoadDataIntoEveModel(EveModel model, EveDataReader dataReader, int frame)
        {
            if (dataReader == null)
            {
                return;
            }

            model.SetDataModelInactive();
            model.InitializeDataModel(dataReader, dataReader.GetDataSetProperties(), true);
            InitChannel(model, dataReader);
            var voxelSizes = new VoxelSizes {Scaling = dataReader.Scaling};
            model.RenderSettings.CurrentFrame = frame;
            // Per-axis voxel sizes come from the reader's scaling and are narrowed to float for
            // the render settings.
            model.RenderSettings.PixelSize = new SharpDX.Vector3(
                (float) voxelSizes.GetVoxelSize(ImageDimension.X),
                (float) voxelSizes.GetVoxelSize(ImageDimension.Y),
                (float) voxelSizes.GetVoxelSize(ImageDimension.Z));
            // The three slices are updated after PixelSize is assigned, reading the model's
            // VoxelScaling.
            model.RenderSettings.Slice1.updateScaling(model.RenderSettings.VoxelScaling);
            model.RenderSettings.Slice2.updateScaling(model.RenderSettings.VoxelScaling);
            model.RenderSettings.Slice3.updateScaling(model.RenderSettings.VoxelScaling);
            model.SetDataModelActive();
        }


        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// With liveModeOnlyThisFrame the reader is frozen to the one requested frame, and that
        /// frame is loaded as frame 0. For example, frame 7 becomes Freeze(7) with CurrentFrame 0.
        /// Otherwise the whole reader is frozen and frame 7 stays 7.
        /// </summary>
        public void LoadData(EveDataReader reader, int frame, bool liveModeOnlyThisFrame)
        {
            if (liveModeOnlyThisFrame)
            {
                //this seems to be the saves way to tell eve that it should only render a single time point in live mode
                var singlePointReader = reader.Freeze(frame);
                LoadDataIntoEveModel(model, singlePointReader, 0);
            }
            else
            {
                var newReader = reader.Freeze();
                LoadDataIntoEveModel(model, newReader, frame);
            }
        }

        /// <summary>
        /// Only deactivates the data model; the controller keeps running, and a later LoadData
        /// reactivates the model.
        /// </summary>
        internal void AbortAsync()
        {
            model.SetDataModelInactive();
        }


        /// <summary>
        /// Each channel gets two separately built but identical transfer functions, one as ITF and
        /// one as override. Ramp is 0 in maximum intensity projection mode and 0.5 otherwise, read
        /// at call time. A missing channel setting falls back to white. Channels start hidden, are
        /// named "Channel 0", "Channel 1" and so on, and take the reader's global min and max
        /// intensities. Channels must hold at least channelCount entries.
        /// </summary>
        private static void InitChannel(EveModel model, EveDataReader dataReader)
        {
            var channelCount = dataReader.GetChannelCount();

            bool isMip = (model.RenderSettings.RenderMode == RenderMode.MAXIMUM_INTENSITY_PROJECTION);

            for (int i = 0; i < channelCount; i++)
            {
                var itf = new EveIntensityTransferFunction();
                var itfClone = new EveIntensityTransferFunction();

                var channelSetting = dataReader.GetChannelSetting(i);

                // initialize Itf and Ctf
                itf.CtfMapping = CtfMapping.SINGLE;
                itf.Ramp = isMip ? 0f : 0.5f;
                itf.LowerThreshold = 0.13f;
                itf.Maximum = 1.0f;
                itf.BuildItf(channelSetting == null ? System.Windows.Media.Colors.White : channelSetting.Color);

                itfClone.CtfMapping = CtfMapping.SINGLE;
                itfClone.Ramp = isMip ? 0f : 0.5f;
                itfClone.LowerThreshold = 0.13f;
                itfClone.Maximum = 1.0f;
                itfClone.BuildItf(channelSetting == null ? System.Windows.Media.Colors.White : channelSetting.Color);

                var modelChannel = model.RenderSettings.Channels[i];

                modelChannel.Name = "Channel " + i;
                modelChannel.Visible = false;
                modelChannel.ITF = itf;
                modelChannel.ITFOverride = itfClone;
                modelChannel.MinIntensity = (float) dataReader.GetGlobalMinIntensityValue(i);
                modelChannel.MaxIntensity = (float) dataReader.GetGlobalMaxIntensityValue(i);
            }
        }


        private static byte[] GetRibForEve()
        {
            return ApplicationServiceProvider.Instance.TryGetService<Interfaces.IClassFactoryService>()?.CreateMiscUtilities()
                ?.GenKeyForEve();
        }


        /// <summary>
        /// Handle is cleared before shutdown, so a second Dispose skips the whole block.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && Handle != null)
            {
                Handle = null;
                model.SetDataModelInactive();
                controller.shutdown();
            }
        }
        #endregion
    }
}
