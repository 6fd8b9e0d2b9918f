/*
 * Connects a pair of correlative image volumes, master first and slave second, to a 3D rendering
 * controller and keeps the two in step. Node ids are turned into opened image documents and
 * Correlative3dVolume objects, and any saved per-node render settings are applied to them. Each
 * change of the view model's Volumes list then rebuilds the scene, placing the slave relative to
 * the master. After that, view-model and per-volume property changes are forwarded as scene,
 * camera, render, transform, outline and colour-transfer commands. The internal controller must be
 * created before Initialize, which enables scene commits, and DestroyInternal disables them and
 * disposes the controller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using arivis.amber;
using arivis.amber.contracts;
using arivis.amber.data;
using arivis.amber.desktop.Tools;
using arivis.amber.scene;
using SharpDX;
using Zenlelio.Micro.EvtaLix.CalleVo.Correlative;
using Zenlelio.Micro.CorrelativeWorkspace;
using Zenlelio.Micro.Frameserver.Interface;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.View;
using System.Xml.Linq;
using Zenlelio.Micro.CorrelativeWorkspace.GUI.ViewModels;
using System.IO;

namespace Zenlelio.Micro.EvtaLix
{
	/// <summary>
	/// The central controller of the arivis Visions Viewer 3d aspect. It ties actual data with the internal scenegraph, UI events and actions together.
	/// </summary>
	internal class Correlative3dController
	{

		/// <summary>
		/// Indicated wether the scene and all volumes have been successfully initialized.
		/// </summary>
		public bool IsInitialized
		{
			get { return isInitialized; }
		}

		/// <summary>
		/// Gets the AmberController of the 3d Vision scene.
		/// </summary>
		public IController AmberController { get; private set; }

		/// <summary>
		/// The Correlative3dViewModel that this Correlative3dController represents.
		/// </summary>
		public Correlative3dViewModel Model
		{
			get { return viewModel; }
		}

		/// <summary>
		/// Keeps track of which actual volume was generated for which CorrelativeVolume item.
		/// </summary>
		internal List<MappedVolume> mappedVolumes = new List<MappedVolume>();
		/// <summary>
		/// Set once in the constructor; its PropertyChanged is handled until Unhook removes the
		/// handler.
		/// </summary>
		private Correlative3dViewModel viewModel;
		/// <summary>
		/// False until Initialize and again after DestroyInternal; while false, Volumes changes are
		/// not committed and outline updates are skipped.
		/// </summary>
		private bool isInitialized;
		/// <summary>
		/// Capacity of one, so overlapping runs of CommitVolumesToScene wait for each other instead
		/// of interleaving ClearScene and AddVolume calls.
		/// </summary>
		private SemaphoreSlim volumeCommitSemaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Initializes a new Correlative3dController.
		/// </summary>
		/// <param name="viewModel">The Correlative3dViewModel that this Correlative3dController represents.</param>
		internal Correlative3dController (Correlative3dViewModel viewModel)
		{
			this.viewModel = viewModel;
			viewModel.PropertyChanged += ModelPropertyChanged;
		}

		/// <summary>
		/// Selects the first slave in the scene, if any exists.
		/// </summary>
		internal void SelectFirstSlave ()
		{
			// A volume that allows translation counts as a slave; the fixed master does not, so a
			// master-only list selects nothing.
			var firstSlave = Model.Volumes.FirstOrDefault (v => v.AllowTranslate);

			if (firstSlave == null) {
				return;
			}

			Model.SelectedVolume = firstSlave;
		}

		/// <summary>
		/// Unhooks this instance from event handlers.
		/// </summary>
		public void Unhook ()
		{
			if (viewModel != null) {
				viewModel.PropertyChanged -= ModelPropertyChanged;
			}
		}

		/// <summary>
		/// Saves the current 3D settings for the files that are currently loaded in this controller.
		/// </summary>
		public void SaveModel ()
		{
			Model.Save3dSettings ();
		}

		/// <summary>
		/// Loads two volumes that are referenced by the passed in node IDs into the 3d scene.
		/// </summary>
		/// <param name="masterNodeId">The master.</param>
		/// <param name="slaveNodeId">The slave.</param>
		/// <param name="alignmentInfo">The alignment information.</param>
		public void LoadVolume (int masterNodeId, int slaveNodeId, AutomaticAlignmentHelper.AlignmentInformation alignmentInfo)
		{
			// Settings of the pair being replaced are saved only when a full pair is loaded,
			// before LoadImages overwrites the Volumes list.
			if (Model.Volumes != null && Model.Volumes.Count == 2) {
				Model.Save3dSettings ();
			}

			LoadImages (masterNodeId, slaveNodeId, alignmentInfo);

		}

		private void LoadImages (int masterId, int slaveId, AutomaticAlignmentHelper.AlignmentInformation alignmentInfo)
		{
			// The list is emptied before the new documents are opened.
			ClearImages ();

			Correlative3dVolume master = LoadImage (masterId, alignmentInfo.FilenameA);
			Correlative3dVolume slave = LoadImage (slaveId, alignmentInfo.FilenameB, alignmentInfo.Transformation1To2);

			// The order matters: index 0 is treated as master and index 1 as slave by
			// LoadSaved3dSettings, CommitVolumesToScene and InitChannels.
			Model.Volumes = new List<Correlative3dVolume> () { master, slave };

			// Runs after Volumes is assigned because it writes into Volumes[0] and Volumes[1].
			LoadSaved3dSettings (masterId, slaveId);

		}

		private void LoadSaved3dSettings (int masterId, int slaveId)
		{
			ICorrelativeWorkspaceInfoService correlativeWorkspaceInfoService = ApplicationServiceProvider.Instance.GetService<ICorrelativeWorkspaceInfoService> ();
			var cwsDocument = correlativeWorkspaceInfoService.CorrelativeWorkspace as CwsDocument;

            // Settings live next to the workspace file; an unsaved workspace with no file or
            // directory gives null here and nothing is loaded.
            var directory = ((Document.DocumentBase)cwsDocument).FileInfo?.Directory?.FullName;

			if (directory == null || directory == String.Empty) {
				return;
			}

            var fileName = Path.GetFileNameWithoutExtension (((Document.DocumentBase)cwsDocument).FileInfo.FullName);

			// For a workspace file "proj.x" in directory D, master node 5 is read from
			// D/proj_data/5.cz3dr.
			string path = Path.Combine (directory, fileName + "_data");

			string masterFile = Path.Combine (path, masterId + ".cz3dr");
			string slaveFile = Path.Combine (path, slaveId + ".cz3dr");

			// Each file is optional and loaded independently; a read or parse error is logged and
			// the volume keeps the settings it already has.
			if (File.Exists (masterFile)) {
				try {
					var masterXml = XElement.Load (masterFile);
					IXStorage masterXStorage = new XStorage (masterXml);
					Model.Volumes [0].LoadFromXml (masterXStorage);
				} catch (Exception ex) {
					ZenLog.Logger.ErrorFormat (string.Format ("Could not set Render3dSettings for {0} from path {1}", Model.Volumes [0], masterFile), ex);
				}
			}
			if (File.Exists (slaveFile)) {
				try {
					var slaveXml = XElement.Load (slaveFile);
					IXStorage slaveXStorage = new XStorage (slaveXml);
					Model.Volumes [1].LoadFromXml (slaveXStorage);
				} catch (Exception ex) {
					ZenLog.Logger.ErrorFormat (string.Format ("Could not set Render3dSettings for {0} from path {1}", Model.Volumes [1], slaveFile), ex);
				}
			}
		}
		private void ClearImages ()
		{
			Model.Volumes = new List<Correlative3dVolume> ();
		}

		private Correlative3dVolume LoadImage (int nodeId, string filename, System.Numerics.Matrix4x4? transformation = null)
		{
			ImageDocument imageDocument = GetDocumentFromUri (filename);
			ICorrelativeWorkspaceInfoService correlativeWorkspaceInfoService = ApplicationServiceProvider.Instance.GetService<ICorrelativeWorkspaceInfoService> ();
			CwsDocument cwsDocument = correlativeWorkspaceInfoService.CorrelativeWorkspace as CwsDocument;
			// Display settings stored in the workspace for this node replace the document's own
			// only when one exists.
			DisplaySetting displaySetting = cwsDocument.InterimGetZenDisplaySettings (nodeId);
			IPlaneCoordinate planeCoordinate = null;
			// A failing plane-coordinate lookup is swallowed, leaving the coordinate null.
			try {
				planeCoordinate = cwsDocument.GetFrameservedNodePlaneCoordinate (nodeId);
			} catch {
			}
			if (displaySetting != null) {
				imageDocument.Metadata.DisplaySetting = displaySetting;
			}

			INodeInfo nodeInfo = cwsDocument.ProjectTreeView.GetNodeInfo (nodeId, NodeInformationType.Name);

			string name = null;

			// A missing or blank node name leaves name null.
			if (nodeInfo != null && !string.IsNullOrWhiteSpace (nodeInfo.Name)) {
				name = nodeInfo.Name;
			}

			Transform stackRotation = Transform.Identity;

			// The stack rotation comes from image metadata as an axis and angle; without an axis
			// the volume keeps the identity transform.
			var refRotation = imageDocument.Metadata.Information.Image.SpatialRelations.StackRotation;

			if (refRotation != null && refRotation.HasAxisOfRotation) {
				var axis = refRotation.AxisOfRotation;
				var rotationAxis = new SharpDX.Vector3 ((float)axis.Item1, (float)axis.Item2, (float)axis.Item3);
				stackRotation = Transform.Rotate (rotationAxis, (float)refRotation.Angle);
			}

			// Only the slave is given a transformation, so the master passes false and the default
			// value of the matrix.
			var correlative3dVolume = new Correlative3dVolume (imageDocument, nodeId, name, planeCoordinate, stackRotation, transformation.HasValue, Converters.ToSharpDx (transformation.GetValueOrDefault ()));

			// These subscriptions route per-volume changes into the handlers below, which push
			// them to the scene.
			correlative3dVolume.PropertyChanged += Volume_PropertyChanged;
			correlative3dVolume.Channels.CollectionItemPropertyChanged += Channels_CollectionItemPropertyChanged;

            correlative3dVolume.ColorSettingsChanged += Volume_ColorSettingsChanged;

			return correlative3dVolume;
		}

		private void RefreshImages ()
		{
			// Needs a full pair, since it reloads by the node ids stored in Volumes[0] and
			// Volumes[1].
			if (Model.Volumes.Count < 2) {
				return;
			}

			ICorrelativeWorkspaceInfoService correlativeWorkspaceInfoService = ApplicationServiceProvider.Instance.GetService<ICorrelativeWorkspaceInfoService> ();
			CwsDocument cwsDocument = correlativeWorkspaceInfoService.CorrelativeWorkspace as CwsDocument;

			int masterId = Model.Volumes [0].CwsNodeId;
			int slaveId = Model.Volumes [1].CwsNodeId;

			// Alignment data is gathered again from the workspace, so the reload picks up the
			// current file names and slave transformation.
			var alignmentInfo = AutomaticAlignmentHelper.GatherAlignmentInformation (cwsDocument, masterId, slaveId);
			LoadImages (masterId, slaveId, alignmentInfo);
		}

		private void Volume_ColorSettingsChanged(object sender, ColorSettingsChangedEventArgs e)
		{
			Correlative3dVolume volume = sender as Correlative3dVolume;

			// Only the colour transfer of the channel named in the event is rebuilt and sent to
			// the scene.
			var channel = volume.Channels[e.Channel];
			var ctf = GenerateCtfForChannel(channel);

			CommitCtfToScene(volume, e.Channel, ctf);

			// The transfer function is committed for any property, but only these three mark the
			// model as changed.
			switch (e.PropertyName)
			{
				case "Color":
				case "PaletteName":
				case "IsSelected":
					Model.HasChanges = true;
					break;
			}
		}

		private void Channels_CollectionItemPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
		}

		private void Volume_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			Correlative3dVolume volume = sender as Correlative3dVolume;
			// Lookup is by reference to the volume object; before the pair is committed to the
			// scene the entity is null.
			var entity = mappedVolumes.FirstOrDefault (v => v.CorrelativeVolume == volume)?.VolumeEntity;

			switch (e.PropertyName) {
			case "Brightness":
				if (entity == null) {
					break;
				}

				// Brightness is kept as a percentage and passed as a fraction, so 50 becomes 0.5.
				AmberController.VolumeCommands.SetBrightness (entity, volume.Brightness / 100f);
				break;
			case "IsSelected":
				// Collects the indices of the selected channels, so channels 0 and 2 selected out
				// of three give [0, 2].
				var channelsActivation = volume.Channels
					.Select((item, i) => new { Index = i, IsVisible = item.ChannelSetting.IsSelected })
					.Where(c => c.IsVisible)
					.Select(c => c.Index)
					.ToArray();

				if (entity == null) {
					break;
				}

				AmberController.VolumeCommands.SetVisibleChannels (entity, channelsActivation, false);
				break;
			case "Channels":
				InitChannels ();
				break;
			case "TransformDelta":
				CommitTransform (volume);
				break;
			}

		}

		/// <summary>
		/// Combines the fixed base placement computed in CommitVolumesToScene with the user's
		/// accumulated delta.
		/// </summary>
		private void CommitTransform (Correlative3dVolume volume)
		{
			var entity = mappedVolumes.FirstOrDefault (v => v.CorrelativeVolume == volume)?.VolumeEntity;
			AmberController.VolumeCommands.SetTransform (entity, volume.TransformBase * volume.TransformDelta);
		}

		internal void UpdateVolumeTransform (SceneManipulatedEventArgs e)
		{

			Correlative3dVolume volume = viewModel.SelectedVolume;
			// Only a selected volume that allows translation can be moved; the master, or no
			// selection, returns early.
			IVolume entity = mappedVolumes.FirstOrDefault (v => v.CorrelativeVolume == viewModel.SelectedVolume && v.CorrelativeVolume.AllowTranslate)?.VolumeEntity;

			if (entity == null) {
				return;
			}

			Transform transform = entity.Transform;

			// Moves the entity's current position to the origin, rotates, and moves it back, so
			// the rotation turns the volume about its own position and not about the world origin.
			Transform rotateDelta = Transform.Translate (-transform.Matrix.TranslationVector)
				* e.RotateDelta
				* Transform.Translate (transform.Matrix.TranslationVector);
			Transform scaleDelta = Transform.Scale (e.ScaleFactor);
			Transform translateDelta = e.TranslateDelta;
			// Appends scale, then rotation, then translation to the existing delta in SharpDX
			// order, where the left factor is applied first.
			Transform transformDelta = volume.TransformDelta * scaleDelta * rotateDelta * translateDelta;

			// Nothing changes, and HasChanges stays unset, when the gesture produced no change.
			if (transformDelta != volume.TransformDelta) {

				volume.TransformDelta = transformDelta;
				Model.HasChanges = true;

				// The rotation, translation and scale parts are also kept separately, next to the
				// combined delta.
				volume.NodeRotationDelta = volume.NodeRotationDelta * e.RotateDelta;
				volume.NodeTranslationDelta = volume.NodeTranslationDelta * translateDelta;
				volume.NodeScaleDelta = volume.NodeScaleDelta * scaleDelta;
			}
		}

		internal void UpdateSceneNavigationState (SceneManipulatedEventArgs e)
		{
			Pose scenePose = viewModel.ScenePose;
			Pose newScenePose = e.RotateDelta.TransformPose (scenePose);
			newScenePose = e.TranslateDelta.TransformPose (newScenePose);

			// Each axis is clamped between 1 and 1000; a scale of 800 times a factor of 2 gives
			// 1600, which is clamped to 1000.
			var newScale = Vector3.Clamp (viewModel.SceneScale * e.ScaleFactor, Vector3.One, new Vector3 (1000));

			viewModel.ScenePose = newScenePose;
			viewModel.SceneScale = newScale;
			// The scene center moves with the translation only; rotation and scale do not move it.
			viewModel.SceneCenter = e.TranslateDelta.TransformCoordinate (viewModel.SceneCenter);
		}

		private void ModelPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName) {
			case "ScenePose":
			case "SceneScale":
				UpdateSceneState ();
				break;
			case "CurrentCamera":
				UpdateCameraState ();
				break;
			case "Volumes":
				// Before Initialize the Volumes change is not sent to the scene; Initialize
				// reloads the images itself.
				if (isInitialized) {
					CommitVolumesToScene ();
					Model.ResetToDefaultView ();
				}
				break;
			case "Background":
				UpdateRenderState ();
				break;
			case "IsBoxVisible":
			case "SelectedVolume":
				UpdateSelectingVisualisation ();
				break;
			}
		}

		internal void Initialize ()
		{
			// Set first so that the Volumes assignments made during RefreshImages reach the scene
			// through ModelPropertyChanged.
			isInitialized = true;

			// The reload and the scene, camera and render updates run inside one suspended
			// live-update scope, which ends when it is disposed.
			using (AmberController.SuspendLiveUpdate ()) {
				RefreshImages ();
				UpdateCameraState ();
				UpdateSceneState ();
				UpdateRenderState ();
			}

			Factory.LogProvider = ZenLogProvider.Instance;
		}

		private void UpdateSceneState ()
		{
			Pose pose = viewModel.ScenePose;
			Vector3 scale = viewModel.SceneScale;

			// Values are copied into locals before the state-change callback is built, so the
			// callback uses the values read here.
			AmberController.ChangeSceneState (s => {
				s.Pose = pose;
				s.Scale = scale;
			});
		}

		private void UpdateCameraState ()
		{
			Pose pose = viewModel.CurrentCamera;

			AmberController.ChangeCameraState (cs => cs.Pose = pose);
		}

		private void UpdateRenderState ()
		{
			System.Windows.Media.Color bg = viewModel.Background;

			AmberController.ChangeRenderState (rs => {
				// The WPF background colour is passed on as its sRGB red, green and blue bytes.
				rs.BackgroundColor = new LinearColor3 (new SharpDX.Color (bg.R, bg.G, bg.B), arivis.amber.ColorSpace.sRGB);
			});
		}

		internal async Task CreateInternalController ()
		{
			// The internal controller is created on a worker thread; AmberController stays null
			// until this task completes.
			await Task.Run (
				() => AmberController = Factory.CreateController (null)
			);
		}

		internal void DestroyInternal ()
		{
			isInitialized = false;

			if (AmberController != null) {
				AmberController.Dispose ();
				AmberController = null;
			}
		}

		internal void ApplyRenderseriesEntry (CwsRenderseriesEntry entry)
		{
			// The view model is updated first so that the scene and camera updates below read the
			// entry's values.
			viewModel.ScenePose = entry.ScenePose;
			viewModel.CurrentCamera = entry.CameraPose;
			viewModel.SceneScale = entry.SceneScale;

			using (AmberController.SuspendLiveUpdate ()) {
				UpdateSceneState ();
				UpdateCameraState ();

				// Channel settings are keyed by workspace node id; volumes not currently loaded
				// and channel indices past the volume's channel count are skipped.
				foreach (var volume in entry.ChannelSettings) {
					var correlative3dVolume = Model.Volumes.FirstOrDefault (v => v.CwsNodeId == volume.Key);

					if (correlative3dVolume != null) {
						foreach (var channel in volume.Value) {
							if (channel.ChannelId < correlative3dVolume.Channels.Count) {
								var channelSetting = correlative3dVolume.Channels [channel.ChannelId];
								// Only the three transparency values are restored; colours and
								// palettes are left as they are.
								channelSetting.TransparencyThreshold = channel.TransparencyThreshold;
								channelSetting.TransparencyMaximum = channel.TransparencyMaximum;
								channelSetting.TransparencyRamp = channel.TransparencyRamp;
							}
						}
					}

				}
			}


		}

		/// <summary>
		/// Inserts a new entry built from the current view at the given index, then recomputes the
		/// series properties.
		/// </summary>
		public void AddNewCwsRenderseriesEntry (int index)
		{
			var entry = CreateCwsRenderseriesEntry ();
			Model.CurrentRenderseries.Insert (index, entry);
			UpdateSeriesProperties ();
		}

		public void InsertNewCwsRenderseriesEntry (int index)
		{
			var entry = CreateCwsRenderseriesEntry ();
			Model.CurrentRenderseries.Insert (index, entry);
			UpdateSeriesProperties ();
		}

		public void RemoveNewCwsRenderseriesEntry (int index)
		{
			// Removing an entry also recomputes the series length from the new entry count.
			Model.CurrentRenderseries.RemoveAt (index);
			UpdateSeriesProperties ();
		}

		/// <summary>
		/// The length defaults to -1, so by default the length is recomputed at two units per gap
		/// between entries; with 3 entries it becomes (3 - 1) * 2 = 4. An explicit null keeps the
		/// stored length.
		/// </summary>
		private void UpdateSeriesProperties (int? width = null, int? height = null, float? length = -1f)
		{
			int newWidth = width ?? Model.CurrentRenderseries.Width;
			int newHeight = height ?? Model.CurrentRenderseries.Height;
			float newLength = length ?? Model.CurrentRenderseries.Length;

			if (newLength == -1) {
				newLength = (Model.CurrentRenderseries.Count - 1) * 2;
			}

			Model.CurrentRenderseries.Width = newWidth;
			Model.CurrentRenderseries.Height = newHeight;
			Model.CurrentRenderseries.Length = newLength;
		}

		private CwsRenderseriesEntry CreateCwsRenderseriesEntry ()
		{
			// Waits for a 200 by 200 scene snapshot before building the entry.
			var snapshot = CreateCwsSnapshotCommand.CreateSceneSnapshotAsync (this, 200, 200).Result;
			var channelSettings = new Dictionary<int, List<ChannelEntry>> ();

			foreach (var volume in Model.Volumes) {
				int cwsNodeId = volume.CwsNodeId;
				var channelEntries = new List<ChannelEntry> ();

				// Each channel is recorded with its index, which ApplyRenderseriesEntry later uses
				// to find it again.
				for (int i = 0; i < volume.Channels.Count; i++) {
					var channel = volume.Channels [i];
					var channelEntry = new ChannelEntry (i, channel.TransparencyThreshold, channel.TransparencyMaximum, channel.TransparencyRamp);
					channelEntries.Add (channelEntry);
				}
				// Dictionary.Add throws if two loaded volumes share the same node id.
				channelSettings.Add (cwsNodeId, channelEntries);
			}

			return new CwsRenderseriesEntry (snapshot, Model.ScenePose, Model.CurrentCamera, Model.SceneScale, channelSettings);
		}

		private void CommitCtfToScene (Correlative3dVolume volume, int channel, ColorTransferData ctf)
		{
			// Returns without effect when there is no volume or the volume has no scene entity
			// yet.
			if (volume == null) {
				return;
			}

			var entity = mappedVolumes.FirstOrDefault (v => v.CorrelativeVolume == volume)?.VolumeEntity;

			if (entity == null) {
				return;
			}

			AmberController.VolumeCommands.SetColorTransferData (entity, channel, ctf);
		}

		private async void CommitVolumesToScene ()
		{
			// Waits for any previous commit to finish before the scene is cleared.
			await volumeCommitSemaphore.WaitAsync ();

			try {
				await AmberController.ClearScene ();

				// The mapping list is replaced, not cleared, so lookups return null until the new
				// entities are added.
				mappedVolumes = new List<MappedVolume> ();

				if (viewModel.IsValidWorkspace) {
					Correlative3dVolume master = viewModel.Volumes [0];
					Correlative3dVolume slave = viewModel.Volumes [1];

					//calculate relative offset between the two volumes in their stored volume coordinates
					var relativeTransform = slave.TransformToMaster;
					relativeTransform.TranslationVector = new Vector3 {
						X = relativeTransform.TranslationVector.X,
						Y = relativeTransform.TranslationVector.Y,
						Z = relativeTransform.TranslationVector.Z / slave.DataSource.Spacing.Z
					};

					// X and Y are rescaled by the master-to-slave spacing ratio; a master spacing
					// of 0.2 against a slave spacing of 0.1 gives a factor of 2.
					relativeTransform = relativeTransform * Transform.Scale (new Vector3 {
						X = master.DataSource.Spacing.X / slave.DataSource.Spacing.X,
						Y = master.DataSource.Spacing.Y / slave.DataSource.Spacing.Y,
						Z = 1f
					}).Matrix;

					//convert relative rotation in terms of volume coordinates to rotation in world space, assuming we are displaying volume coordinate data in world space directly
					Transform relativeTransformWorld = Transform.Scale (1 / slave.DataSource.Spacing)
						* new Transform (relativeTransform)
						* Transform.Scale (slave.DataSource.Spacing);

					// World size is voxel count times spacing; 100 voxels at 0.5 give 50 units.
					Vector3 masterWorldSize = (Vector3)master.DataSource.Size * master.DataSource.Spacing;
					Vector3 slaveWorldSize = (Vector3)slave.DataSource.Size * slave.DataSource.Spacing;

					// Moves the slave by the difference in height; a master 100 units high and a
					// slave 60 units high give deltaY = 40.
					float deltaY = -1 * (slaveWorldSize.Y - masterWorldSize.Y);
					Transform moveUpTransform = Transform.Translate (0, deltaY, 0);

					//turn arivis internal rotation about origin to rotation about custom center in worldspace
					Vector3 scale;
					Quaternion deltaRotation;
					Vector3 deltaTranslation;
					// Splits the world transform so rotation and translation can be re-applied
					// separately; the scale part is not used.
					relativeTransformWorld.Decompose (out scale, out deltaRotation, out deltaTranslation);

					Transform invertRotateTransform = Transform.Rotate (Quaternion.Invert (deltaRotation));
					// The Y translation is negated, and halfSize below uses a negative Y, to match
					// the scene's Y direction for the slave.
					Transform deltaTranslateTransform = Transform.Translate (new Vector3 (deltaTranslation.X, -deltaTranslation.Y, deltaTranslation.Z));

					// Half of the slave's X and Y footprint; moving there, rotating and moving
					// back turns the slave about its center instead of its corner.
					Vector3 halfSize = new Vector3 (slaveWorldSize.X, -slaveWorldSize.Y, 0) * 0.5f;
					Transform toCenterTransform = Transform.Translate (halfSize);
					Transform moveBackTransform = Transform.Translate (-halfSize);

					// The slave's own stack rotation comes first, then the centred inverse
					// rotation, the alignment translation and the height offset.
					Transform newTransform = slave.StackRotation
						* toCenterTransform
						* invertRotateTransform
						* moveBackTransform
						* deltaTranslateTransform
						* moveUpTransform;

					// Stored as the base that CommitTransform combines with later user deltas.
					slave.TransformBase = newTransform;

					// The master is placed with its stack rotation alone and is the reference
					// frame; the slave also gets the user's current delta.
					IVolume bottomVolume = await AmberController.AddVolume (master.DataSource, master.StackRotation);
					IVolume volumeEntity = await AmberController.AddVolume (slave.DataSource, newTransform * slave.TransformDelta);

					mappedVolumes.Add (new MappedVolume (master, bottomVolume));
					mappedVolumes.Add (new MappedVolume (slave, volumeEntity));

					UpdateSelectingVisualisation ();

					// Colour transfer can only be committed once the entities exist, so channels
					// are initialised after both volumes are mapped.
					InitChannels ();

				}
			} finally {
				volumeCommitSemaphore.Release ();
			}
		}

		private void InitChannels ()
		{
			// Assumes a full pair; each channel of both volumes gets a freshly generated colour
			// transfer function.
			Correlative3dVolume master = viewModel.Volumes [0];
			Correlative3dVolume slave = viewModel.Volumes [1];

			// All channel updates are batched inside one suspended live-update scope.
			using (AmberController.SuspendLiveUpdate ()) {

				for (int i = 0; i < master.Channels.Count; i++) {

					var ctf = GenerateCtfForChannel (master.Channels [i]);

					CommitCtfToScene (master, i, ctf);
				}

				for (int i = 0; i < slave.Channels.Count; i++) {

					var channel = slave.Channels [i];
					var ctf = GenerateCtfForChannel (channel);
					CommitCtfToScene (slave, i, ctf);

				}
			}

			UpdateSelectingVisualisation ();

		}

		private void UpdateSelectingVisualisation ()
		{
			if (!isInitialized) {
				return;
			}

			// The selected volume is drawn wider, 3 against 2, and in light sky blue instead of
			// light gray.
			foreach (var volume in mappedVolumes) {

				bool isHighlighted = volume.CorrelativeVolume == viewModel.SelectedVolume;
				float width = isHighlighted ? 3f : 2f;
				System.Drawing.Color color = isHighlighted ? System.Drawing.Color.LightSkyBlue : System.Drawing.Color.LightGray;
				arivis.amber.scene.LineStyle lineStyle = LineStyle.Invisible;

				// With the box hidden every outline is invisible; otherwise movable volumes are
				// dashed and the fixed one is solid.
				if (Model.IsBoxVisible) {
					lineStyle = volume.CorrelativeVolume.AllowTranslate ? LineStyle.Dashed : LineStyle.Solid;
				}

				var outlineStyle = new OutlineStyle (color, width, lineStyle);

				AmberController.VolumeCommands.SetOutlineStyle (volume.VolumeEntity, outlineStyle);
			}
		}

		private static ImageDocument GetDocumentFromUri (string uri)
		{
			var document = new ImageDocument ();

			// Opened read-only and fully loaded, not on demand.
			var options = new ImageOpeningOptions { IsReadOnly = true, IsLoadOnDemand = false };

			document.Open (uri, options);

			return document;
		}

		private static ColorTransferData GenerateCtfForChannel (Channel channel)
		{
			bool isPaletteBased = channel.ChannelSetting.ColorMode == ChannelColorModes.Palette;
			const float minIntensity = 0;
			const float maxIntensity = 1;

			// Opacity follows a ramp set by the channel's transparency threshold, ramp and
			// maximum.
			Func<float, float> opacityFunction = ColorTransferData.OpacityRamp (
				(float)channel.TransparencyThreshold,
				(float)channel.TransparencyRamp,
				(float)channel.TransparencyMaximum);

			Func<float, LinearColor3> colorFunction;

			if (isPaletteBased) {
				var palette = channel.ChannelSetting.ActualPalette.Items;
				var paletteLength = palette.Length;

				colorFunction = intensity => {
					//interpolation between palette entries according to intensity

					float normalizedPosition = SharpDX.MathUtil.Clamp ((intensity - minIntensity) / (maxIntensity - minIntensity), 0, 1);

					// For a 5-entry palette and intensity 0.6 the position is 0.6 * 4 = 2.4, so
					// entries 2 and 3 are blended with weight 0.4; at intensity 1 both indices are
					// 4 and the weight is 0.
					int leftPosition = (int)Math.Floor (normalizedPosition * (paletteLength - 1));
					int rightPosition = (int)Math.Ceiling (normalizedPosition * (paletteLength - 1));

					// Palette components are bytes and are scaled to the 0 to 1 range.
					var leftColor = new SharpDX.Color3 (
											palette [leftPosition].Red / 255f,
											palette [leftPosition].Green / 255f,
											palette [leftPosition].Blue / 255f);
					var rightColor = new SharpDX.Color3 (
											palette [rightPosition].Red / 255f,
											palette [rightPosition].Green / 255f,
											palette [rightPosition].Blue / 255f);

					var mix = SharpDX.Color3.Lerp (leftColor, rightColor, normalizedPosition * (paletteLength - 1) - leftPosition);

					return new LinearColor3 (mix, ColorSpace.sRGB);
				};
			} else {
				//interpolation between black and channel's color
				SharpDX.Color3 channelColor = new SharpDX.Color3 (
										channel.ChannelSetting.Color.R / 255f,
										channel.ChannelSetting.Color.G / 255f,
										channel.ChannelSetting.Color.B / 255f);

				// Without a palette, intensity 0 maps to black and intensity 1 to the full channel
				// colour.
				colorFunction = intensity => new LinearColor3 (
					SharpDX.Color3.Lerp (
					SharpDX.Color3.Black,
					channelColor,
					SharpDX.MathUtil.Clamp ((intensity - minIntensity) / (maxIntensity - minIntensity), 0, 1)), ColorSpace.sRGB);
			}

			// Both functions are sampled at 256 points over the intensity range 0 to 1.
			return ColorTransferData.Sample (
				opacityFunction,
				colorFunction,
				inMinIntensity: minIntensity,
				inMaxIntensity: maxIntensity,
				numSamples: 256
			);
		}
	}
}
