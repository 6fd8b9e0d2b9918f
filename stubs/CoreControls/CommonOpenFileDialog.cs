// Stand-in for the host application's common open dialog
// (Zenlelio.Micro.CoreControls.CommonFileDialog): picks a folder, or a file, with the system
// dialogs.
using System.Windows.Forms;

namespace Zenlelio.Micro.CoreControls.CommonFileDialog
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public partial class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// The folder the dialog starts in.
        /// </summary>
        public string DefaultDirectory { get; set; }

        /// <summary>
        /// The chosen folder or file, once the dialog has been closed with Ok.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (this.IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = this.DefaultDirectory ?? string.Empty })
                {
                    return this.Close(dialog.ShowDialog(), dialog.SelectedPath);
                }
            }

            using (var dialog = new OpenFileDialog { InitialDirectory = this.DefaultDirectory ?? string.Empty })
            {
                return this.Close(dialog.ShowDialog(), dialog.FileName);
            }
        }

        private CommonFileDialogResult Close(DialogResult result, string fileName)
        {
            if (result != DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            this.FileName = fileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
