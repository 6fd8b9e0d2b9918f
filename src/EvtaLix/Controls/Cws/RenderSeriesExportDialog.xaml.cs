/*
 * Code-behind for a dialog that creates one cancellation source when built, and signals it when
 * the cancel button is clicked, so that code holding its token can stop.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;

namespace Zenlelio.Micro.EvtaLix.Controls.Cws
{
    /// <summary>
    /// Interaction logic for RenderSeriesExportDialog.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Generated code")]
    public partial class RenderSeriesExportDialog
    {
        /// <summary>
        /// Get-only, so the same source exists for the dialog's whole life.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; }
        
        public RenderSeriesExportDialog()
        {
            InitializeComponent();
            this.CancellationTokenSource = new CancellationTokenSource(); 
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeated clicks are harmless, because calls after the first cancellation have no
            // further effect.
            CancellationTokenSource.Cancel();
        }
    }
}
