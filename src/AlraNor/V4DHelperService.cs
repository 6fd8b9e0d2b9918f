using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using arivis.browser.remote.interop;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    /// Knows the configured remote application: whether it is there, what its version supports,
    /// how it is started on a document and how its window is brought to the front.
    /// </summary>
    public class V4DHelperService
    {
        #region Static members

        private static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(V4DHelperService));

        /// <summary>
        /// First version of the remote application that runs pipelines sent to it.
        /// </summary>
        private static readonly Version PipelineVersion = new Version(3, 0);

        /// <summary>
        /// First version of the remote application that imports documents through its service.
        /// </summary>
        private static readonly Version WcfImportVersion = new Version(3, 1);

        #endregion

        public V4DHelperService()
        {
            DocumentProvider = new DocumentProvider();
            ConfigProvider = new V4DConfigProvider();
        }

        #region Properties

        /// <summary>
        /// Tracks the documents shared with the remote application.
        /// </summary>
        public IV4DDocumentProvider DocumentProvider { get; set; }

        /// <summary>
        /// Supplies the configured path, version and addresses.
        /// </summary>
        public IV4DConfigProvider ConfigProvider { get; set; }

        #endregion

        #region public Methods

        /// <summary>
        /// The remote application is available when its path is configured and its version can be
        /// read.
        /// </summary>
        public bool IsAvailable()
        {
            return GetVersion() != null;
        }

        public bool SupportsPipelines()
        {
            var version = GetVersion();
            return version != null && version >= PipelineVersion;
        }

        public bool SupportsWcfImport()
        {
            var version = GetVersion();
            return version != null && version >= WcfImportVersion;
        }

        /// <summary>
        /// Hands back a path the copy can be written to: the copy file itself when its folder is
        /// writable, otherwise a unique file of that name in the temporary folder. Returns false
        /// when neither can be written.
        /// </summary>
        public bool EnsureAccessRights(string copyFile, out string usableFile)
        {
            usableFile = string.Empty;
            if (CanWrite(copyFile))
            {
                usableFile = copyFile;
                return true;
            }

            var tempFile = DocumentProvider.CreateUniqueFilename(Path.Combine(Path.GetTempPath(), Path.GetFileName(copyFile)));
            if (CanWrite(tempFile))
            {
                usableFile = tempFile;
                return true;
            }

            Logger.ErrorFormat("No writable location for the copy of {0}", copyFile);
            return false;
        }

        /// <summary>
        /// Starts the configured application on the original file, with the copy file it is to
        /// write and report back.
        /// </summary>
        public ProcessStartInfo GetProcessStartInfo(DocumentContext documentContext)
        {
            var path = ConfigProvider.GetV4DPath();
            return new ProcessStartInfo(path, "\"" + documentContext.OriginalFile + "\" \"" + documentContext.CopyFile + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path)
            };
        }

        /// <summary>
        /// Brings the main window of the given process to the front; without a process, the
        /// running instance of the configured application is looked up. Safe to call from any
        /// thread.
        /// </summary>
        public void SetForeground(Process process)
        {
            try
            {
                if (process == null)
                {
                    var name = Path.GetFileNameWithoutExtension(ConfigProvider.GetV4DPath());
                    if (string.IsNullOrEmpty(name))
                    {
                        return;
                    }

                    var running = Process.GetProcessesByName(name);
                    if (running.Length == 0)
                    {
                        return;
                    }

                    process = running[0];
                }

                process.Refresh();
                if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(process.MainWindowHandle);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Could not bring Vision4D to the front: {0}", e.Message);
            }
        }

        #endregion

        #region private Methods

        private Version GetVersion()
        {
            try
            {
                return ConfigProvider.GetV4DVersion();
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Could not read the Vision4D version: {0}", e.Message);
                return null;
            }
        }

        private static bool CanWrite(string file)
        {
            try
            {
                // The probe is deleted on close, so nothing is left where the copy will go.
                using (new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        #endregion
    }
}
