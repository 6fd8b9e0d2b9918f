/*
 * Renders the correlative 3D scene to a bitmap and copies that bitmap into a new Rgb32 image
 * document. The render call goes through the controller's AmberController and is waited on with
 * Result; the task-returning variants do that wait on a thread-pool thread. CreateImageDocument
 * builds the empty document with one time point per frame. WriteBitmapToImageDocument copies a
 * bitmap into it, optionally at a single time point, which is how the render series fills its
 * frames.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Utilities;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public static class CreateCwsSnapshotCommand
    {
        #region Methods

        internal static Task<ImageDocument> CreateCwsSnapshot(Correlative3dController viewController, int width, int height)
        {
            return Task.Factory.StartNew(() =>
            {
                // Result blocks this pool thread, not the caller, until the render finishes.
                var bitmap = viewController.AmberController.RenderBitmap(20, width, height).Result;
                var newDocument = CreateImageDocument("Cws3d_Snapshot", "Cws3d_Snapshot", viewController.Model.Volumes, width, height);
                WriteBitmapToImageDocument(newDocument, bitmap);
                bitmap.Dispose();
                return newDocument;
            });
        }

        /// <summary>
        /// This variant blocks the calling thread, and the caller owns the returned bitmap and must
        /// dispose it.
        /// </summary>
        internal static Bitmap CreateSceneSnapshot(Correlative3dController viewController, int width, int height)
        {
            return viewController.AmberController.RenderBitmap(20, width, height).Result;
        }

        internal static Task<Bitmap> CreateSceneSnapshotAsync(Correlative3dController viewController, int width, int height)
        {
            return Task.Factory.StartNew(() =>
            {
                return viewController.AmberController.RenderBitmap(20, width, height).Result;
            });
        }

        internal static ImageDocument CreateImageDocument(string exportNameLookup, string exportNameDefault, System.Collections.Generic.List<Correlative3dVolume> volumesInExport, int width, int height, int frames = 1)
        {
            var baseName = Localizer.Instance.GetString(exportNameLookup, exportNameDefault);
            var volumeNames = volumesInExport.Select(v => v.Image.Name);
            var joinedVolumeNames = string.Join("_", volumeNames);
            // With volumes named A and B and the default base name, the file name is
            // "A_B_Cws3d_Snapshot"; with no volumes, the name starts with an underscore.
            var fileName = joinedVolumeNames + "_" + baseName;

            var bounds = new SubsetBounds(width, height);
            // Frames map to time points, so a render series document holds one frame per time
            // point.
            bounds.SetSize(ImageDimension.TimePoints, frames);

            var snapshotImage = new ImageDocument(Zenlelio.Micro.Imaging.PixelType.Rgb32, bounds);
            snapshotImage.Name = fileName;

            return snapshotImage;
        }

        internal static void WriteBitmapToImageDocument(ImageDocument imd, Bitmap b, ImageDimensionRange frameRange = null)
        {
            var imageAccessor = imd.CreateAccessor();
            var resultBufferRegion = new Int32Rect(0, 0, b.Width, b.Height);

            // The bits are locked as 32-bit ARGB so the buffer layout matches the Rgb32 pixel type
            // passed to the copy; they are unlocked after the copy.
            var resultBitmapData = b.LockBits(
                new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            // WhereNotNull drops a null frameRange, which leaves a width-by-height subset; a range
            // such as (TimePoints, 5, 1) places the pixels at time point 5.
            var dimensionRanges = new[]
            {
                new ImageDimensionRange(ImageDimension.Width, resultBufferRegion.X, resultBufferRegion.Width),
                new ImageDimensionRange(ImageDimension.Height, resultBufferRegion.Y, resultBufferRegion.Height),
                frameRange,
            };

            var boundsRect = new SubsetBounds(dimensionRanges.WhereNotNull());
            imageAccessor.CopyPixelsFromBuffer(boundsRect, Int32Rect.Empty, resultBitmapData.Scan0, resultBitmapData.Stride * resultBitmapData.Height, resultBitmapData.Stride, Zenlelio.Micro.Imaging.PixelType.Rgb32, resultBufferRegion);
            b.UnlockBits(resultBitmapData);
        }
        #endregion
    }
}
