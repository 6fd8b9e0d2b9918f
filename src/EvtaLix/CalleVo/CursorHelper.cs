using System.IO;
using System.Windows.Forms;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Makes a cursor from the bytes of a cursor file.
    /// </summary>
    internal static class CursorHelper
    {
        public static Cursor CreateCursor(byte[] cursorFile)
        {
            using (var stream = new MemoryStream(cursorFile))
            {
                return new Cursor(stream);
            }
        }
    }
}
