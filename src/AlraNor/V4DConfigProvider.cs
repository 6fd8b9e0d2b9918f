/*
 * Reads from the processing options a configured program path, the version stamped on the file at
 * that path, and a remote address that falls back to a built-in default when unset.
 */
using Zenlelio.Micro.Interfaces;

namespace Zenlelio.Micro.AlraNor
{
    public class V4DConfigProvider : IV4DConfigProvider
    {
        private readonly string defaultZenAddress = "net.pipe://localhost/zenlelio.zen.remote/V4D/";

        /// <summary>
        /// Returns string.Empty when no path has been set.
        /// </summary>
        public string GetV4DPath()
        {
            var options = ApplicationServiceProvider.Instance.GetService<IOptionsService>();
            return options.GetValue(OptionCategory.Processing, "V4D_Path", string.Empty);
        }

        /// <summary>
        /// Returns null when no path is configured, its version info cannot be read or its product
        /// version is not a dotted version.
        /// </summary>
        public System.Version GetV4DVersion()
        {
            var path = this.GetV4DPath();
            System.Diagnostics.FileVersionInfo info = null;
            try
            {
                // Any error, for example from an empty or missing path, is swallowed and leaves
                // info null, which the check below turns into a null result.
                info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            }
            catch
            {
                // ignore exception
            }

            if (path == null || path == string.Empty || info == null)
            {
                return null;
            }
            System.Version.TryParse(info.ProductVersion, out var version);
            return version;
        }

        public string GetZenAddress()
        {
            var options = ApplicationServiceProvider.Instance.GetService<IOptionsService>();
            return options.GetValue(OptionCategory.Processing, "Zen_RemoteAddress", this.defaultZenAddress);
        }
    }
}
