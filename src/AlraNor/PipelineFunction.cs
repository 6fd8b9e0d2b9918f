using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Processing;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    /// The processing function behind every pipeline tree item. Running it sends the current
    /// image to Vision4D with the pipeline of the item selected in the pipeline view model.
    /// </summary>
    public class PipelineFunction : FunctionBase
    {
        /// <summary>
        /// The image the pipeline is applied to.
        /// </summary>
        public ImageDocument Input { get; set; }

        protected override void ExecuteCore()
        {
            var viewModel = (PipelineViewModel)ObjectNamespaceDictionary.Instance.GetDataContext(PipelineViewModel.ObjectNamespaceDictionaryKey);
            var item = (PipelineTreeItem)viewModel.SelectedFunctionTreeItem;

            // The host runs functions on a worker thread; the send reads the viewer's WPF objects,
            // so it runs on the application's UI thread while this thread waits for it.
            System.Windows.Application.Current.Dispatcher.Invoke(() => RemoteV4D.Instance.OpenDocumentAsync(item.Pipeline)).GetAwaiter().GetResult();
        }
    }
}
