/*
 * Returns video hardware diagnostics from a freshly refreshed HardwareInfoViewModel: its info text
 * on success, or its error message when the refresh reports an error.
 */
using Zenlelio.Micro.ViewModels;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal class VideoHardwareInfoService  : IVideoHardwareInfoService  
    {
        public string GetVideoDiagnosticsText()
        {

            HardwareInfoViewModel viewModel = new HardwareInfoViewModel();
            viewModel.Refresh();
            if (!viewModel.HasError)
            {
                return viewModel.GetInfoAsText();
            }

            return viewModel.ErrorMessage;
        }
    }
}
