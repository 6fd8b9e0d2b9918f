// Stand-in for the host application's hardware information view model
// (Zenlelio.Micro.ViewModels): it lists the machine's video controllers.
using System;
using System.Linq;
using System.Management;

namespace Zenlelio.Micro.ViewModels
{
    public class HardwareInfoViewModel
    {
        private string info;

        public bool HasError { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Queries the video controllers again; a failed query sets HasError and ErrorMessage.
        /// </summary>
        public void Refresh()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion, AdapterRAM FROM Win32_VideoController"))
                {
                    this.info = string.Join(
                        Environment.NewLine,
                        searcher.Get().Cast<ManagementBaseObject>().Select(o => string.Format("{0}, driver {1}, {2} bytes", o["Name"], o["DriverVersion"], o["AdapterRAM"])));
                }

                this.HasError = false;
                this.ErrorMessage = null;
            }
            catch (Exception e)
            {
                this.HasError = true;
                this.ErrorMessage = "Video hardware information is not available: " + e.Message;
            }
        }

        public string GetInfoAsText()
        {
            return this.info;
        }
    }
}
