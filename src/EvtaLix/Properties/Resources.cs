/*
 * Every property reads its embedded file anew on each access, copying the whole manifest stream
 * into memory.
 */
namespace Zenlelio.Micro.EvtaLix.Properties
{
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// The 3D view's images and cursors, embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        private const string Prefix = "Zenlelio.Micro.ArivisViewer.Resources.EvtaLix.";

        /// <summary>
        /// The branding image shown in the view and, when chosen, on exported images.
        /// </summary>
        internal static Bitmap powered_by
        {
            get
            {
                // The stream is left open because a GDI+ Bitmap built from a stream reads from it
                // for the bitmap's lifetime; each call returns a new Bitmap.
                return new Bitmap(new MemoryStream(GetBytes("powered_by.png")));
            }
        }

        internal static byte[] Zoom
        {
            get { return GetBytes("Zoom.cur"); }
        }

        internal static byte[] Pan
        {
            get { return GetBytes("Pan.cur"); }
        }

        internal static byte[] Fly
        {
            get { return GetBytes("Fly.cur"); }
        }

        internal static byte[] Rotate
        {
            get { return GetBytes("Rotate.cur"); }
        }

        internal static byte[] Crosshair
        {
            get { return GetBytes("Crosshair.cur"); }
        }

        private static byte[] GetBytes(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(Prefix + name))
            using (var bytes = new MemoryStream())
            {
                // A name with no matching manifest resource gives a null stream, so this throws
                // NullReferenceException.
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
