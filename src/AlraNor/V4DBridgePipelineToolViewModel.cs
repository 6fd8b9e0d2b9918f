using arivis.browser.remote.interop;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Zenlelio.Micro.Application.ViewModels;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Processing.ViewModels;
using Zenlelio.Micro.Reflection;
using Zenlelio.Micro.Utilities;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    /// Implements a class which handles all interaction necessary for 
    /// showing Vision4D pipelines within ZEN
    /// </summary>
    [PlugIn(typeof(IApplicationTabEntry))]
    internal class V4DBridgePipelineToolViewModel : ViewModelBase, IApplicationTabEntry
    {
        /// <summary>
        /// Recursion limit for nested pipeline groups below a root folder, so a deep folder tree
        /// cannot nest items without bound.
        /// </summary>
        private const int MaxDirectoryDepth = 10;        

        /// <summary>
        /// Constructor of V4DBridgePipelineToolViewModel
        /// </summary>
        public V4DBridgePipelineToolViewModel()
        {
            ProcessingViewModel = new PipelineViewModel();            

            Init();
        }

        #region Properties

        /// <summary>
        /// This property indicates whether the content of this tab entry is available
        /// </summary>
        public bool IsAvailable => true;
        /// <summary>
        /// Name of the header to be shown for the tree item
        /// </summary>
        public string HeaderName => "Pipeline";
        /// <summary>
        /// Name of group to be shown
        /// </summary>
        public string GroupName => "arivis Vision4D";
        /// <summary>
        /// Source of the V4DBridgePipelineToolViewModel
        /// </summary>
        public string Source => "Zenlelio.Micro.ArivisViewer;Zenlelio.Micro.AlraNor.Controls.V4DBridgePipelineControl";
        /// <summary>
        /// Returns an indication whether the tree item should be expanded
        /// </summary>
        public bool IsExpanded => true;

        /// <summary>
        /// Gets the icon source
        /// </summary>
        public string IconSource => "Zenlelio.Micro.ArivisViewer;Zenlelio.Micro.ArivisViewer.Icons.Vision4D";
        /// <summary>
        /// Gets a unique key for each tab item
        /// </summary>
        public string Key => "V4DPipelineTool";
        /// <summary>
        /// Gets the index for the order of the ribbon tabs
        /// </summary>
        public int DisplayIndex => 1;

        /// <summary>
        /// Gets the help id for the current entry
        /// </summary>
        public string HelpId => "3840";

        /// <summary>
        /// Gets the processing view model 
        /// </summary>
        public PipelineViewModel ProcessingViewModel { get; private set; }

        /// <summary>
        /// Gets and sets the pipeline directories, separated by ';'
        /// </summary>
        public string PipelineDirectories
        {
            // The value is read from the options service on every access, so changes made by
            // another instance of this view model show up here too.
            get
            {
                var optionsService = ApplicationServiceProvider.Instance.GetService<IOptionsService>();
                return optionsService.GetValue("V4D_PipelineDirectories", string.Empty);
            }
            private set
            {
                var optionsService = ApplicationServiceProvider.Instance.GetService<IOptionsService>();
                optionsService.SetValue("V4D_PipelineDirectories", value);
            }
        }
        #endregion


        /// <summary>
        /// Adds a new pipeline directory to the pipeline view model
        /// </summary>
        /// <param name="directory">Directory to add</param>
        public void AddPipelineDirectory(string directory)
        {
            var result = AddPipelineDirectoryToItemRoot(directory);
            if (result)
            {
                // The folder is saved only when it loaded, so a bad path never reaches the
                // options. The stored string starts with ';' after the first add (";C:\a"), and
                // LoadPipelines ignores the empty part.
                PipelineDirectories = PipelineDirectories + ";" + directory;
            }
        }

        /// <summary>
        /// Removes a pipeline directory from the pipeline view model
        /// </summary>
        /// <param name="directory">Directory to remove</param>
        public void RemovePipelineDirectory(string directory)
        {
            RemovePipelineDirectoryFromItemRoot(directory);
            // Only entries equal to the directory are dropped, so a stored path that contains it
            // stays whole.
            PipelineDirectories = string.Join(";", PipelineDirectories.Split(';').Where(d => d != directory));
        }

        /// <summary>
        /// Reload the pipelines
        /// </summary>
        public void ReloadPipelines()
        {
            // The sample group's visibility is captured first because ClearPipelines rebuilds
            // every item, and the new sample item would otherwise take its default state.
            var samples = GetSampleItem();

            bool sampleState = false;
            if (samples != null)
            {
                sampleState = samples.Visibility == Visibility.Visible;
            }

            ClearPipelines();
            LoadPipelines();

            samples = GetSampleItem();
            // LoadPipelines always adds the sample group first, so this lookup finds an item after
            // the reload.
            samples.Visibility = sampleState ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the top level tree item that is currently selected
        /// </summary>
        /// <returns>The selected top level tree item</returns>
        public FunctionTreeItem GetSelectedTopLevelTreeItem()
        {
            var functionRootItem = ProcessingViewModel.FunctionsTree;
            FunctionTreeItem selectedItem = null;
            // No break, so if more than one root item is selected the last one wins.
            foreach(var item in functionRootItem)
            {
                if (item.IsSelected == true)
                {
                    selectedItem = item;
                }
            }

            return selectedItem;
        }

        /// <summary>
        /// Returns the currently selected tree item, independent of its level
        /// </summary>
        public FunctionTreeItem GetSelectedTreeItem()
        {
            if (ProcessingViewModel == null)
                return null;

            var functionRootItem = ProcessingViewModel.FunctionsTree;
            if (functionRootItem == null)
                return null;

            var descendants = functionRootItem.Descendants();
            if (descendants == null)
                return null;

            // Descendants is walked in its own order and the first selected item is returned, at
            // any depth.
            return descendants.FirstOrDefault(item => item.IsSelected);
        }

        #region Commands
        /// <summary>
        /// Gets a value indicating whether the pipeline can be executed
        /// </summary>
        public bool CanExecutePipeline
        {
            get
            {
                PipelineTreeItem selectedItem = GetSelectedTreeItem() as PipelineTreeItem;
                if (selectedItem == null)
                {
                    return false;
                }

                if (selectedItem.Visibility == Visibility.Collapsed)
                {
                    return false;
                }

                if (selectedItem.Pipeline != null)
                {
                    // Either an inline definition or a file path is enough to run. Both are
                    // compared with string.Empty, so a null value counts as present.
                    if (selectedItem.Pipeline.Definition != string.Empty || selectedItem.Pipeline.Path != string.Empty)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the command which applies the selected pipeline
        /// </summary>
        public ICommand ApplyPipeline => new RelayCommand(ApplyVision4DPipeline, (param) => CanExecutePipeline && CanSendToVision4D());
        #endregion

        private void ApplyVision4DPipeline(object param)
        {
            var vm = ProcessingViewModel;
            var provider = ApplicationServiceProvider.Instance;
            var documentService = provider.GetService<IDocumentService>();

            (vm.SelectedFunction as PipelineFunction).Input = documentService.CurrentDocument as ImageDocument;
            if (vm != null)
            {
                vm.ApplyProcessingFunction();
            }
        }

        private bool CanSendToVision4D()
        {
            RemoteV4D remote = RemoteV4D.Instance;
            if (remote.HelperService.DocumentProvider.CurrentDocumentContainer == null)
            {
                return false;
            }

            if (remote.IsAvailable() == false)
            {
                return false;
            }

            if (remote.HelperService.SupportsPipelines() == false)
            {
                return false;
            }

            // Pipelines are offered only while the current viewer shows the "2D" or "3D" view. Any
            // other view, or no viewer, disables them.
            if (remote.HelperService.DocumentProvider.CurrentDocumentViewer?.CurrentViewName == "2D")
            {
                return true;
            }

            if (remote.HelperService.DocumentProvider.CurrentDocumentViewer?.CurrentViewName == "3D")
            {
                return true;
            }

            return false;
        }

        #region Pipeline helper functions
        private static FunctionTreeItem CreateFunctionTreeItem(PipelineGroup pg, string directory, int depth)
        {
            // Sample items have no directory, so their names carry no path prefix. Folder items
            // are keyed as "dir\name", which keeps equal names in different folders apart.
            string dir = (directory != string.Empty) ? directory + System.IO.Path.DirectorySeparatorChar : "";
            var item = new PipelineTreeItem(dir + pg.Name) { Name = pg.Name, Directory = directory };
            if (depth < MaxDirectoryDepth)
            {
                foreach (PipelineGroup subPg in pg.PipelineGroups)
                {
                    item.Add(CreateFunctionTreeItem(subPg, directory, depth + 1));
                }
            }

            foreach (Pipeline pipeline in pg.Pipelines)
            {
                var func = new PipelineTreeItem("Zenlelio.Micro.ArivisViewer;Zenlelio.Micro.AlraNor.PipelineFunction",
                     dir + pipeline.Name, true, null, null, null);
                func.Name = pipeline.Name;
                func.Pipeline = pipeline;
                func.IsAvailable = true;

                item.Add(func);
            }

            // Groups that only contain subgroups are shown as unavailable and disabled, even when
            // their subgroups hold pipelines.
            item.IsAvailable = pg.Pipelines.Length != 0;
            item.IsEnabled = pg.Pipelines.Length != 0;

            return item;
        }

        internal void ShowSamples()
        {
            var sample = GetSampleItem();
            if (sample != null)
            {
                sample.Visibility = Visibility.Visible;
            }
        }

        internal PipelineTreeItem GetSampleItem()
        {
            var functionRootItem = ProcessingViewModel.FunctionsTree;
            PipelineTreeItem sample = null;
            foreach (PipelineTreeItem item in functionRootItem)
            {
                // The sample root is found by its display name, so renaming the sample group
                // breaks show, hide and reload.
                if (item.Name == "Sample Pipelines")
                {
                    sample = item;
                }
            }

            return sample;
        }

        internal void HideSamples()
        {
            var sample = GetSampleItem();

            if (sample != null)
            {
                sample.Visibility = Visibility.Collapsed;
            }
        }

        private void ClearPipelines()
        {
            ProcessingViewModel.FunctionsTree.Clear();
            ProcessingViewModel.FunctionList.Clear();
        }

        private void LoadPipelines()
        {
            // Samples are loaded before user folders, so they always sit first in the tree.
            var funcTreeItem = CreateFunctionTreeItem(PipelineHelper.GetAllSamples(), string.Empty, 0);
            ProcessingViewModel.AddMethodAtRoot(funcTreeItem);

            if (PipelineDirectories != string.Empty)
            {
                var parts = PipelineDirectories.Split(';');
                foreach (var part in parts)
                {
                    if (part != string.Empty)
                    {
                        AddPipelineDirectoryToItemRoot(part);
                    }
                }
            }
        }

        private bool AddPipelineDirectoryToItemRoot(string directory)
        {
            bool result = false;
            // A null result means the folder yielded nothing, and the caller then leaves the saved
            // list unchanged.
            var pipelineGroup = PipelineHelper.GetPipelinesFromDirectory(directory, null);
            if (pipelineGroup != null)
            {
                var funcTreeItem = CreateFunctionTreeItem(pipelineGroup, directory, 0);
                ProcessingViewModel.AddMethodAtRoot(funcTreeItem);

                result = true;
            }

            return result;
        }

        private void RemovePipelineDirectoryFromItemRoot(string directory)
        {
            var functionRootItem = ProcessingViewModel.FunctionsTree;
            PipelineTreeItem itemToRemove = null;
            // The cast to PipelineTreeItem assumes every root item has that type. Items are
            // matched by exact directory text, and if there are duplicates the last match is
            // removed.
            foreach (PipelineTreeItem item in functionRootItem)
            {
                if (item.Directory == directory)
                {
                    itemToRemove = item;
                }
            }

            if (itemToRemove != null)
            {
                // Recently used entries that point into the removed folder are purged first, so
                // the list keeps no items whose tree is gone.
                foreach (var item in ((FunctionTreeItem)itemToRemove).Descendants())
                {
                    var foundRecent = ProcessingViewModel.RecentlyUsed.Where(i => (i as PipelineTreeItem).InternalName == (item as PipelineTreeItem).InternalName).FirstOrDefault();
                    if (foundRecent != null)
                    {
                        ProcessingViewModel.RecentlyUsed.Remove(foundRecent);
                    }
                }

                functionRootItem.Remove(itemToRemove);
            }
        }
        #endregion

        private void Init()
        {
            // The host's command that sends the current image is bound here, where the plug-in
            // starts, for every window.
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(
                V4DRemoteCommands.SendToV4DCommand, V4DRemoteCommands.SendToVision4D, V4DRemoteCommands.CanSendToVision4D));
        }
    }
}
