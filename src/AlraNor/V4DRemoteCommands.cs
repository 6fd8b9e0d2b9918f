using System;
using System.Windows;
using System.Windows.Input;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Controls;
using Zenlelio.Micro.Interfaces;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    /// Routed command wiring for sending the current image to Vision4D. The command name must match
    /// the CommandType in the control's button binding.
    /// </summary>
    public static class V4DRemoteCommands
    {
        //This will be the name of the routed command "CommandType", which will be used to internally identify the command (See Button Binding in the V4DBridgePipelineControl)
        public static string SendToV4DCommandName => "SendToV4D";

        //This is the name which will be displayed when the command is shown in the context menu of a Control (e.g. Experiment Manager .. Assign tasks to selection)
        public static string SendToV4DLocalizerID => "Command_SendToV4D";

        public static ICommand SendToV4DCommand => ApplicationCommandManager.Instance.OpenRoutedCommand(SendToV4DCommandName);

        /// <summary>
        /// Sends the current image document to Vision4D
        /// </summary>
        /// <param name="sender">Sender of the query</param>
        /// <param name="e">Event arguments</param>
        public static async void SendToVision4D(object sender, ExecutedRoutedEventArgs e)
        {
            var provider = ApplicationServiceProvider.Instance;
            var containerService = provider.GetService<IDocumentContainerService>();
            DocumentContainer container = containerService.CurrentDocumentContainer;

            string descriptionMsg;            
            var msg = "Image can't be transfered!";
            var caption = Localizer.Instance.GetString("Vision4DRemoting_ImageNotSupportedCaption", msg);
            // The transfer is refused with a warning when the container's file cannot be imported.
            // descriptionMsg gives the reason to the user.
            if (ImportHelper.CanImportFile(container, out descriptionMsg) == false)
            {
                ExtendedMessageBox.Show(descriptionMsg, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var remote = RemoteV4D.Instance;

            try
            {
                // A null argument lets the remote side choose the document. Any failure is
                // shown as a warning, because an async void handler would otherwise crash the UI thread.
                await remote.OpenDocumentAsync(null);                
            }
            catch (Exception ex)
            {              
                ExtendedMessageBox.Show(ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
      
        /// <summary>
        /// Queries for the capability of sending the image to Vision4D
        /// </summary>
        /// <param name="sender">Sender of the query</param>
        /// <param name="e">Event arguments</param>
        public static void CanSendToVision4D(object sender, CanExecuteRoutedEventArgs e)
        {
            RemoteV4D remote = RemoteV4D.Instance;

            bool canExecute = false;
            // Unlike the view model's check, this one does not require pipeline support, since
            // only the image is sent.
            if (remote.HelperService.DocumentProvider.CurrentDocumentContainer == null)
            {
                return;
            }

            if (remote.IsAvailable() == false)
            {
                return;
            }

            if (remote.HelperService.DocumentProvider.CurrentDocumentViewer?.CurrentViewName == "2D")
            {
                canExecute = true;
            }

            if (remote.HelperService.DocumentProvider.CurrentDocumentViewer?.CurrentViewName == "3D")
            {
                canExecute = true;
            }

            // Left at its default (false) on the early returns above.
            e.CanExecute = canExecute;
        }
    }
}
