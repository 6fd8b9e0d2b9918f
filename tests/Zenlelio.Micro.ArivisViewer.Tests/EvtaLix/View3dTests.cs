/*
 * Tests the parts of the 3D view that run without WPF: a surface renderer that holds its settings
 * until surfaces are first shown, snapshots that become new image documents, and the interactor
 * wrapper that hands a drag to other navigation while keys or the middle button are held. Each
 * test builds its own objects; the snapshot test clears the shared open documents first. A small
 * owner class stands in for the view, with a fixed two-pixel screenshot and a record of every logo
 * change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using arivis.eve;
using arivis.eve.model;
using arivis.eve.Rendering.Interfacing;
using Xunit;
using Zenlelio.Micro.EvtaLix.CalleVo;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging3D.ViewModels;

namespace Zenlelio.Micro.ArivisViewer.Tests.EvtaLix
{
    /// <summary>
    /// The parts of the 3D view that run without WPF.
    /// </summary>
    public class View3dTests
    {
        [Fact]
        public void SurfacesKeepTheirSettingsUntilFirstShownAndCreateTheirRendererOnlyThen()
        {
            // The surface renderer checks its thread, which Mono's dispatcher objects get wrong;
            // the factory stands for its creation.
            var created = 0;
            // The factory counts each call and then throws, so any creation shows up both in the
            // count and as an exception.
            var surfaces = new LazySurfaceRenderer(() =>
            {
                created++;
                throw new NotSupportedException("created");
            });
            // These settings and calls all come before surfaces are shown; the assertions below
            // expect them held and the factory never called.
            surfaces.Precision = 3;
            surfaces.IsInMixedMode = true;
            surfaces.AreSurfacesVisible = false;
            surfaces.RecalculateSurface(0);
            surfaces.UpdateSurfaces(true);
            surfaces.UpdateVisibilities();
            // With nothing running, aborting returns a task that has already completed.
            Assert.True(surfaces.AbortSurfaceExtraction().IsCompleted);
            Assert.Equal(new object[] { 3, true, 0 }, new object[] { surfaces.Precision, surfaces.IsInMixedMode, created });

            // Showing surfaces is the first call that creates the renderer, and the factory's
            // exception reaches the caller.
            Assert.Throws<NotSupportedException>(() => surfaces.AreSurfacesVisible = true);
            Assert.Equal(1, created);

            // A renderer that was never created can be disposed without calling its factory.
            var unused = new LazySurfaceRenderer(() => throw new InvalidOperationException("created in Dispose"));
            unused.Dispose();
            Assert.True(unused.IsDisposed);
        }

        [Fact]
        public async Task ASnapshotBecomesAnImageOfTheViewWithAFreeNameAndTheExportLogo()
        {
            OpenDocumentsManager.Instance.OpenDocuments.Clear();
            // Logos are off in exports, so each snapshot has to hide the view's logo and show it
            // again.
            Render3dRendererConfiguration.IsLogoInExport = false;
            var owner = new ViewOwner { Image = new ImageDocument { Name = "cells.czi" } };
            var series = new ArivisSeriesRenderer(owner);

            // The first snapshot is shown, so it joins the open documents; the second is not, so
            // Single finds only the first.
            var shown = await series.CreateSnapshotAsync(showResult: true);
            var resized = await series.CreateSnapshotAsync(new System.Windows.Size(4, 2));

            // The extension is dropped from the image name.
            Assert.Equal("cells (Snapshot)", shown.Name);
            Assert.Same(shown, OpenDocumentsManager.Instance.OpenDocuments.Single());
            Assert.Equal(PixelType.Bgra8888, shown.PixelType);
            // Bgra8888 stores blue, green, red, alpha: red becomes 0, 0, 255, 255 and blue becomes
            // 255, 0, 0, 255.
            Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, shown.Pixels);
            // The second snapshot takes the next free name, as the first is in use.
            Assert.Equal("cells (Snapshot 1)", resized.Name);
            Assert.Equal(new[] { 4, 2, 1 }, new[] { resized.Bounds.SizeX, resized.Bounds.SizeY, resized.Bounds.SizeT });
            // Each of the two snapshots hid the logo and then showed it again.
            Assert.Equal(new[] { false, true, false, true }, owner.LogoSettings);
        }

        [Fact]
        public void HeldKeysAndTheMiddleButtonLendTheDragToOtherNavigationForAsLongAsTheyAreHeld()
        {
            var model = new EveModel(null, null, false);
            var rotate = (NavigationInteractor)model.Interactors.RotationInteractor;
            var zoom = (NavigationInteractor)model.Interactors.ZoomInteractor;
            var pan = (NavigationInteractor)model.Interactors.PanningInteractor;
            var fly = model.Interactors.FPSInteractor;
            // Rotation is the active interactor, so a plain left drag rotates.
            using (var wrapper = new InteractorWrapper(new EveController(model, new GpuProperties(), false, RenderPath.DIRECTX), model) { ActiveInteractor = rotate })
            {
                Interactor view = wrapper;
                // Single throws unless exactly one navigation is engaged, so every check also
                // proves that no other navigation runs alongside it.
                var engaged = new Func<NavigationInteractor>(() => new[] { rotate, zoom, pan, fly }.Single(i => i.IsEngaged));

                // Control with the left button lends the drag to zoom; Control and Shift together
                // go back to rotation; Shift alone pans; with no key held the drag rotates again.
                view.handleKeyDown(Keys.ControlKey);
                view.handleMouseDown(new Point(1, 1), MouseButtons.Left);
                Assert.Same(zoom, engaged());
                view.handleKeyDown(Keys.ShiftKey);
                Assert.Same(rotate, engaged());
                view.handleKeyUp(Keys.ControlKey);
                Assert.Same(pan, engaged());
                view.handleKeyUp(Keys.ShiftKey);
                Assert.Same(rotate, engaged());
                view.handleMouseUp(new Point(2, 2), MouseButtons.Left);
                // No navigation is engaged now, so engaged() would throw; the check reads rotation
                // directly.
                Assert.False(rotate.IsEngaged);

                // The middle button lends the drag to fly navigation.
                view.handleMouseDown(new Point(3, 3), MouseButtons.Middle);
                Assert.Same(fly, engaged());
                view.handleMouseUp(new Point(3, 3), MouseButtons.Middle);
                // After the middle button is released, a left drag rotates again, so the lending
                // lasted only while the button was held.
                view.handleMouseDown(new Point(4, 4), MouseButtons.Left);
                Assert.Same(rotate, engaged());
            }
        }

        /// <summary>
        /// A view that shows a red and a blue pixel, and keeps how its logo was set.
        /// </summary>
        private sealed class ViewOwner : IArivisSeriesRendererOwner
        {
            /// <summary>
            /// Starts visible, as a view shows its logo by default.
            /// </summary>
            private bool isLogoVisible = true;

            public List<bool> LogoSettings { get; } = new List<bool>();

            /// <summary>
            /// Matches the 2 by 1 screenshot below.
            /// </summary>
            public int DefaultRenderWidth => 2;

            public int DefaultRenderHeight => 1;

            public ImageDocument Image { get; set; }

            public int LogoId => 1;

            public bool IsLogoVisible
            {
                get => this.isLogoVisible;
                // Records every value set, in order, and keeps the latest for the getter.
                set => this.LogoSettings.Add(this.isLogoVisible = value);
            }

            /// <summary>
            /// Throws if called; the owner gives no reader and no offline model.
            /// </summary>
            public EveDataReader CreateReader() => throw new NotSupportedException();

            public EveModel CreateOfflineModel() => throw new NotSupportedException();

            /// <summary>
            /// Red at x = 0 and blue at x = 1; the snapshot test checks these two pixels.
            /// </summary>
            public Bitmap GetFullScreenshot()
            {
                var view = new Bitmap(2, 1);
                view.SetPixel(0, 0, Color.Red);
                view.SetPixel(1, 0, Color.Blue);
                return view;
            }
        }
    }
}
