/*
 * Tests the correlative 3D view through its view model and controller: reading image pixels into a
 * volume data source, loading a node pair from a workspace, editing channel transparency,
 * navigating the scene, building and blending keyframes, exporting a keyframe series as a time
 * series, and taking a snapshot. xUnit builds a new instance for each test, so every test gets
 * fresh host services and a new model and controller from the constructor. The tests share the
 * open-documents and service-provider singletons, so several of them clear or re-register those
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using arivis.amber;
using arivis.amber.data;
using arivis.amber.desktop.Tools;
using SharpDX;
using Xunit;
using Zenlelio.Micro.CorrelativeWorkspace;
using Zenlelio.Micro.CorrelativeWorkspace.GUI.ViewModels;
using Zenlelio.Micro.EvtaLix;
using Zenlelio.Micro.EvtaLix.CalleVo.Correlative;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.ArivisViewer.Tests.EvtaLix
{
    public class Correlative3dTests
    {
        /// <summary>
        /// The controller works on this model, so the tests read their results from the model's
        /// properties after calling the controller.
        /// </summary>
        private readonly Correlative3dViewModel model = new Correlative3dViewModel();
        private readonly Correlative3dController controller;

        public Correlative3dTests()
        {
            // Replaces the host services before the controller is built, so no test sees services
            // registered by an earlier one.
            HostSetup.Reset();
            this.controller = new Correlative3dController(this.model);
            // Blocks until the asynchronous setup completes, so every test starts with the
            // controller's internal setup done.
            this.controller.CreateInternalController().Wait();
        }

        /// <summary>
        /// Builds a 4 by 3 by 2 Gray16 image with pixel sizes 0.5 and 0.25 and one named channel
        /// setting per channel ("Ch0", "Ch1", and so on); zero channels gives an image with no
        /// channel settings.
        /// </summary>
        private static ImageDocument Image(int channels)
        {
            var image = new ImageDocument(PixelType.Gray16, new SubsetBounds(4, 3) { SizeZ = 2, SizeC = channels }) { Name = "img" };
            image.Metadata.Scaling[ImageDimension.Width] = new DistanceUnitItem(0.5);
            image.Metadata.Scaling[ImageDimension.Height] = new DistanceUnitItem(0.25);
            for (int i = 0; i < channels; i++)
            {
                image.Metadata.DisplaySetting.Channels.Add(new ChannelSetting { Id = "c" + i, Name = "Ch" + i });
            }

            return image;
        }

        /// <summary>
        /// Builds a keyframe with identity poses, a uniform scene scale and its channel entries
        /// under key 99, the key the interpolation test reads back.
        /// </summary>
        private static CwsRenderseriesEntry Keyframe(float scale, params ChannelEntry[] channels)
        {
            var settings = new Dictionary<int, List<ChannelEntry>> { { 99, channels.ToList() } };
            return new CwsRenderseriesEntry(null, Pose.Identity, Pose.Identity, new Vector3(scale), settings);
        }

        [Fact]
        public void ImageIsReadChannelByChannelWithItsPixelSizes()
        {
            var image = Image(2);
            // Each byte holds its own offset; the two channels take 96 bytes, so no value wraps.
            for (int i = 0; i < image.Pixels.Length; i++)
            {
                image.Pixels[i] = (byte)i;
            }

            var source = new ImageDataSource(image);
            Assert.Equal(new Vector3(0.5f, 0.25f, 1.5f), source.Spacing);
            Assert.Equal(DataType.shortType, source.DataType);

            // One channel is 4 × 3 × 2 pixels of 2 bytes each, which is 48 bytes.
            var buffer = Marshal.AllocHGlobal(48);
            try
            {
                // Asks for channel 1; the expected bytes are offsets 48 to 95, so the second
                // channel is read as the block that follows the first.
                source.Read(new DataSourceRequest(new DataRegion(new Int3(0), source.Size), 1, 0, new RequestResult(buffer)));
                var read = new byte[48];
                Marshal.Copy(buffer, read, 0, 48);
                Assert.Equal(image.Pixels.Skip(48).Take(48), read);

                // A 2 by 1 by 2 float image holds four floats, 16 bytes, so the 48-byte buffer is
                // reused.
                var floats = new ImageDocument(PixelType.Gray32Float, new SubsetBounds(2, 1) { SizeZ = 2 });
                floats.Metadata.Scaling[ImageDimension.Width] = new DistanceUnitItem(1);
                floats.Metadata.Scaling[ImageDimension.Height] = new DistanceUnitItem(1);
                // Writes 0.5 and 2.0 into bytes 8 to 15, which is the second z-plane.
                BitConverter.GetBytes(0.5f).Concat(BitConverter.GetBytes(2f)).ToArray().CopyTo(floats.Pixels, 8);
                var floatSource = new ImageDataSource(floats);
                floatSource.Read(new DataSourceRequest(new DataRegion(new Int3(0), floatSource.Size), 0, 0, new RequestResult(buffer)));
                Marshal.Copy(buffer, read, 0, 16);
                // Float data must come through byte for byte, including the zeros of the first
                // plane.
                Assert.Equal(floats.Pixels, read.Take(16));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void NodePairIsLoadedFromTheHeldImagesWithItsSavedSettings()
        {
            // A new temporary folder keeps this test's file paths apart from any other run.
            var folder = HostSetup.NewFolder();
            var workspace = new CwsDocument { FileInfo = new FileInfo(Path.Combine(folder, "ws.cws")) };
            // Makes this workspace the one returned by the workspace info service.
            ApplicationServiceProvider.Instance.RegisterService<ICorrelativeWorkspaceInfoService>(
                new CorrelativeWorkspaceInfoService { CorrelativeWorkspace = workspace });
            var master = Image(1);
            var slave = new ImageDocument(PixelType.Gray8, new SubsetBounds(6, 5) { SizeZ = 3, SizeC = 1 });
            slave.Metadata.Scaling[ImageDimension.Width] = new DistanceUnitItem(2);
            slave.Metadata.Scaling[ImageDimension.Height] = new DistanceUnitItem(3);
            // Clears the shared list so only the two images added below are held.
            OpenDocumentsManager.Instance.OpenDocuments.Clear();
            foreach (var (id, image) in new[] { (7, master), (8, slave) })
            {
                // The node's FileName is the same full path as the held image's file, which is
                // what ties node 7 to the master and node 8 to the slave.
                image.FileInfo = new FileInfo(Path.Combine(folder, id + ".czi"));
                OpenDocumentsManager.Instance.AddDocument(image);
                workspace.Nodes[id] = new CwsNode { Name = "N" + id, FileName = image.FileInfo.FullName };
            }

            // Saved without channel settings: a channel's change raises a WPF colour, which Mono lacks.
            this.model.Volumes = new List<Correlative3dVolume> { new Correlative3dVolume(Image(0), 7, "M", null, Transform.Identity, false) { Brightness = 42.5f } };
            // The settings are marked changed and saved while node 7's volume has brightness 42.5;
            // the last assertion expects that value back on the loaded master.
            this.model.HasChanges = true;
            this.model.Save3dSettings();

            // Loads node 7 as master and node 8 as slave, with the alignment read from the same
            // workspace.
            this.controller.LoadVolume(7, 8, AutomaticAlignmentHelper.GatherAlignmentInformation(workspace, 7, 8));

            // The load replaces the model's volumes; names come from the nodes, and size and
            // spacing from the held images.
            var loaded = this.model.Volumes;
            Assert.Equal(new[] { "N7", "N8" }, loaded.Select(v => v.Name));
            Assert.Equal(new Int3(4, 3, 2), loaded[0].DataSource.Size);
            Assert.Equal(new Vector3(0.5f, 0.25f, 1.5f), loaded[0].DataSource.Spacing);
            Assert.Equal(new Int3(6, 5, 3), loaded[1].DataSource.Size);
            Assert.Equal(new Vector3(2, 3, 6), loaded[1].DataSource.Spacing);
            Assert.Equal(42.5f, loaded[0].Brightness);
        }

        [Fact]
        public void TransparencyIsEditedForTheCurrentChannelOrForAll()
        {
            // Wraps a two-channel image; the editor starts on channel 1.
            var channels = new ChannelCollection(Image(2));
            var raised = new List<string>();
            ((INotifyPropertyChanged)channels).PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            var editor = new TransparencyEditorViewModel(channels) { CurrentSetting = channels[1].ChannelSetting };

            // The editor takes percent, the channel stores a fraction: 30 becomes 0.3. Channel 0
            // keeps its starting value of 0.05.
            editor.TransparencyThreshold = 30;
            Assert.Equal(0.3, channels[1].TransparencyThreshold, 6);
            Assert.Equal(0.05, channels[0].TransparencyThreshold, 6);
            Assert.Contains("TransparencyThreshold", raised);

            // Once all channels are selected, each edit goes to every channel: 80 becomes 0.8 and
            // 20 becomes 0.2 on both.
            editor.AreAllChannelsSelected = true;
            editor.TransparencyMaximum = 80;
            editor.TransparencyRamp = 20;
            Assert.All(channels, c => Assert.Equal(0.8, c.TransparencyMaximum, 6));
            Assert.All(channels, c => Assert.Equal(0.2, c.TransparencyRamp, 6));
            Assert.Contains("TransparencyMaximum", raised);
            Assert.Contains("TransparencyRamp", raised);
        }

        [Fact]
        public void NavigationMovesTheSceneAndKeepsTheZoomAtLeastOne()
        {
            // A zoom of 0.5 is raised to 1, while the translation (1, 2, 3) reaches both the
            // model's scene centre and the Amber scene pose.
            this.controller.UpdateSceneNavigationState(new SceneManipulatedEventArgs(Transform.Identity, Transform.Translate(1, 2, 3), 0.5f));

            Assert.Equal(Vector3.One, this.model.SceneScale);
            Assert.Equal(new Vector3(1, 2, 3), this.model.SceneCenter);
            Assert.Equal(new Vector3(1, 2, 3), this.controller.AmberController.SceneState.Pose.Position);

            // A zoom above 1 passes through as a uniform scale of 3.
            this.controller.UpdateSceneNavigationState(new SceneManipulatedEventArgs(Transform.Identity, Transform.Identity, 3f));
            Assert.Equal(new Vector3(3), this.controller.AmberController.SceneState.Scale);
        }

        [Fact]
        public void KeyframesGetThumbnailsAndTwoSecondsPerTransition()
        {
            // Two added and one inserted keyframe give three, and each gets a 200-pixel-wide
            // thumbnail.
            this.controller.AddNewCwsRenderseriesEntry(0);
            this.controller.AddNewCwsRenderseriesEntry(1);
            this.controller.InsertNewCwsRenderseriesEntry(1);

            var series = this.model.CurrentRenderseries;
            // Three keyframes make two transitions of 2 seconds, so 4 seconds and 120 frames,
            // which is 30 per second.
            Assert.Equal(3, series.Count);
            Assert.Equal(200, series[1].Thumbnail.Width);
            Assert.Equal(4f, series.Length);
            Assert.Equal(120, series.FrameCount);

            // Two keyframes remain, one transition: 60 frames.
            this.controller.RemoveNewCwsRenderseriesEntry(0);
            Assert.Equal(60, series.FrameCount);
        }

        [Fact]
        public void KeyframesBlendByChannelIdAndMustMatch()
        {
            // Entries are (id, threshold, maximum, ramp). The second keyframe lists id 1 first, so
            // a match by position would pair the wrong channels.
            var a = Keyframe(1, new ChannelEntry(0, 0.1, 1, 0.2), new ChannelEntry(1, 0, 0, 0));
            var b = Keyframe(3, new ChannelEntry(1, 1, 1, 1), new ChannelEntry(0, 0.5, 0, 0.6));

            // At 0.25 the scale is 1 + 0.25 × (3 − 1) = 1.5, and for id 0 the threshold is 0.1 +
            // 0.25 × 0.4 = 0.2, the maximum 1 − 0.25 = 0.75 and the ramp 0.2 + 0.25 × 0.4 = 0.3.
            var mid = CwsRenderseriesEntry.Interpolate(a, b, 0.25f);

            Assert.Equal(new Vector3(1.5f), mid.SceneScale);
            var first = mid.ChannelSettings[99][0];
            Assert.Equal(0.2, first.TransparencyThreshold, 6);
            Assert.Equal(0.75, first.TransparencyMaximum, 6);
            Assert.Equal(0.3, first.TransparencyRamp, 6);
            // A keyframe whose channel ids differ cannot be blended and is refused.
            Assert.Throws<ArgumentException>(() => CwsRenderseriesEntry.Interpolate(a, Keyframe(3, new ChannelEntry(2, 0, 0, 0)), 0.5f));
        }

        [Fact]
        public void ExportSpreadsTheFramesOverTheTransitionsAndCancelGivesNothing()
        {
            var series = this.model.CurrentRenderseries;
            // A 4 by 3 output keeps each rendered frame small.
            series.Width = 4;
            series.Height = 3;
            foreach (var scale in new[] { 1f, 3f, 5f })
            {
                series.Add(Keyframe(scale, new ChannelEntry(0, 0, 1, 0)));
            }

            series.FrameCount = 5;
            var scales = new List<float>();
            // Records the uniform scene scale each time a frame sets it, which shows where every
            // exported frame lies in the series.
            this.model.PropertyChanged += (s, e) => { if (e.PropertyName == "SceneScale") scales.Add(this.model.SceneScale.X); };
            var progress = new RenderseriesProgress(CancellationToken.None);

            // Five frames over two transitions land at scales 1 to 5, so both end keyframes are
            // rendered and each frame adds half a transition.
            var document = CwsRenderseriesCreator.CreateRenderseriesAsync(this.controller, series, progress).Result;

            Assert.Equal(new[] { 1f, 2f, 3f, 4f, 5f }, scales);
            // One time point per frame, stored as RGB, with progress reported as complete.
            Assert.Equal(5, document.Bounds.SizeT);
            Assert.Equal(PixelType.Rgb32, document.PixelType);
            Assert.Equal(1f, progress.Progress);

            var cancelled = new RenderseriesProgress(new CancellationToken(true));
            // A token that is already cancelled gives no document instead of a partial one.
            Assert.Null(CwsRenderseriesCreator.CreateRenderseriesAsync(this.controller, series, cancelled).Result);

            // Four keyframes over five frames: the frames past the last transition show the last keyframe.
            series.Add(Keyframe(7f, new ChannelEntry(0, 0, 1, 0)));
            scales.Clear();
            CwsRenderseriesCreator.CreateRenderseriesAsync(this.controller, series, new RenderseriesProgress(CancellationToken.None)).Wait();
            Assert.Equal(new[] { 1f, 3f, 5f, 7f, 7f }, scales);

            // Leaves only the first keyframe, so there is no transition.
            while (series.Count > 1)
            {
                series.RemoveAt(1);
            }

            scales.Clear();
            CwsRenderseriesCreator.CreateRenderseriesAsync(this.controller, series, new RenderseriesProgress(CancellationToken.None)).Wait();
            // With a single keyframe every frame shows it; Distinct makes the check hold for any
            // frame count.
            Assert.Equal(new[] { 1f }, scales.Distinct());
        }

        [Fact]
        public void SnapshotIsAnRgbImageOfTheAskedSize()
        {
            // Blocks on the snapshot task and asks for 8 by 6 pixels.
            var snapshot = CreateCwsSnapshotCommand.CreateCwsSnapshot(this.controller, 8, 6).Result;

            Assert.Equal(PixelType.Rgb32, snapshot.PixelType);
            Assert.Equal(8, snapshot.Bounds.SizeX);
            Assert.Equal(6, snapshot.Bounds.SizeY);
            // Only the end of the name is fixed.
            Assert.EndsWith("Cws3d_Snapshot", snapshot.Name);
        }
    }
}
