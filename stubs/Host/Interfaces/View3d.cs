// Stand-in for the host application's 3D view contract (Zenlelio.Micro.Interfaces): what the host's
// 3D viewer calls on the plug-in that shows its view model in 3D. The viewer calls it on its UI
// thread.
using System;
using System.Drawing;
using System.Windows.Input;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging3D.ViewModels;

namespace Zenlelio.Micro.Interfaces
{
    public interface I3DxlView : IDisposable
    {
        /// <summary>
        /// The series, snapshot and preview commands, bound to the viewer's buttons once the view
        /// is created.
        /// </summary>
        ICommand CreateSeriesCommand { get; }

        ICommand StartNewSnapshotCommand { get; }

        ICommand StartPreviewCommand { get; }

        ICommand StopPreviewCommand { get; }

        /// <summary>
        /// Creates the view in the parent window, shows the view model and follows its changes.
        /// </summary>
        void Create(IntPtr parentWindow, Image3dViewModel viewModel, bool useDirectX, Size? maxRenderResolution, bool followAcquisition);

        /// <summary>
        /// Turns the view about the axis by the angle in degrees.
        /// </summary>
        void Rotate(ImageDimension axis, double angle);
    }
}
