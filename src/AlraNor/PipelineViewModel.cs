/*
 * Keeps a tree of processing functions, a flat list of their available entries, and a
 * recently-used list of up to five, and switches the active function whenever the selected entry
 * changes. The constructor registers the instance, attaches an intermediate-result cache to the
 * function view model, and hooks plug-ins into the tree. It then fills and sorts the flat list and
 * loads the recent entries from the settings store. Selecting an entry saves the parameters,
 * inputs and outputs of the old entry onto that entry, builds the new function and its view model,
 * and puts back any values stored earlier. Every change to the recent list is written back to the
 * settings straight away.
 */
namespace Zenlelio.Micro.AlraNor
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Zenlelio.Micro.Application.Configuration;
    using Zenlelio.Micro.Document;
    using Zenlelio.Micro.Processing;
    using Zenlelio.Micro.Processing.ViewModels;
    using Zenlelio.Micro.Reflection;
    using Zenlelio.Micro.Utilities;
    using System.Windows.Data;
    using System.ComponentModel;
    using System.Windows.Threading;
    using Zenlelio.Micro.AlraNor.GUI;


    public class PipelineViewModel : ProcessingViewModelBase, IDisposable
    {
        /// <summary>
        /// Key passed to the plug-in lookup in InitializePlugIns to choose which function-tree
        /// plug-ins attach to this tree.
        /// </summary>
        public const string FunctionTreePlugInKey = "PipelineViewModel";

        /// <summary>
        /// Name under which the constructor registers this instance with ObjectNamespaceDictionary.
        /// </summary>
        public const string ObjectNamespaceDictionaryKey = "PipelineViewModel";

        /// <summary>
        /// Settings section used by the public constructors to hold the recent entries, stored as
        /// values Function0 to Function4.
        /// </summary>
        public const string DefaultRecentlyUsedSettingsKey = "RecentlyUsedV4DPipelines";

        private readonly IInitializationSettings initializationSettings = InitializationSettings.Instance;

        /// <summary>
        /// One InstantiationHelper shared by every instance, built with its parameterless
        /// constructor on first use of Instantiator.
        /// </summary>
        [NotNull]
        private static readonly Lazy<InstantiationHelper> LazyInstantiator =
            new Lazy<InstantiationHelper>();

        /// <summary>
        /// Settings section for the recent list, fixed at construction so loading and saving always
        /// use the same section.
        /// </summary>
        [NotNull]
        private readonly string recentlyUsedSettingsKey;

        private string filterString;

        private CollectionView functionCollectionView;

        private WeakObservableCollection<FunctionTreeItem> functionList;

        private WeakObservableCollection<FunctionTreeItem> recentlyUsed;

        private FunctionTreeItem selectedFunctionTreeItem;

        private object functionParametersControlDataContext;

        private string activeFunctionSource;

        private BlockingCollection<Action> starterQueue;

        private Thread starterThread;

        /// <summary>
        /// Created on first use of CachingExtension; the same object is then added to every
        /// function view model assigned through the FunctionViewModel setter.
        /// </summary>
        private IntermediateResultCache intermediateResultCache;

        public PipelineViewModel(
            [NotNull] IEnumerable<UIProcessingMethodsItem> methods)
            : this(methods, DefaultRecentlyUsedSettingsKey)
        {
        }

        public PipelineViewModel()
            : this(ConfigurationManager.Instance.UIConfiguration.ProcessingMethods)
        {
        }

        /// <summary>
        /// Callers must provide a non-null method collection and settings key. The steps must stay
        /// in this order. FunctionViewModel is assigned before the list is built so the cache is
        /// attached from the start. The flat list must exist before its sorted view is created. The
        /// recent list looks its entries up in the flat list. IsActive is set last because
        /// InitializeFunction does nothing until it is true.
        /// </summary>
        protected PipelineViewModel(
            [NotNull] IEnumerable<UIProcessingMethodsItem> methods,
            [NotNull] string recentlyUsedSettingsKey)
        {
            if (methods == null)
            {
                throw new ArgumentNullException("methods");
            }

            if (recentlyUsedSettingsKey == null)
            {
                throw new ArgumentNullException("recentlyUsedSettingsKey");
            }

            ObjectNamespaceDictionary.Instance.RegisterDataContext(ObjectNamespaceDictionaryKey, this);
            this.recentlyUsedSettingsKey = recentlyUsedSettingsKey;

            this.FunctionViewModel = new FunctionViewModel(true);

            this.FunctionTreePlugIns = this.InitializePlugIns();

            this.InitializeFunctionList();

            this.InitializeCollections();

            this.LoadRecentlyUsedCollection();

            this.IsActive = true;
        }

        public IReadOnlyCollection<FunctionTreePlugInBase> FunctionTreePlugIns
        {
            get;
        }

        /// <summary>
        /// Hides the base property so that any new, non-null view model gets the shared
        /// intermediate-result cache before it is stored. The extension is added at most once,
        /// because the setter first checks whether the view model already has it.
        /// </summary>
        public new FunctionViewModel FunctionViewModel
        {
            get
            {
                return base.FunctionViewModel;
            }

            set
            {
                if (this.FunctionViewModel != value && value != null
                    && !value.InstanceExtensions.Contains(this.CachingExtension))
                {
                    value.InstanceExtensions.Add(this.CachingExtension);
                }

                base.FunctionViewModel = value;
            }
        }

        /// <summary>
        /// An unchanged value does nothing. A new value raises the change notification and then
        /// reattaches the filter so the list view applies the new text.
        /// </summary>
        public string FilterString
        {
            get
            {
                return this.filterString;
            }

            set
            {
                if (this.filterString != value)
                {
                    this.filterString = value;
                    this.OnPropertyChanged("FilterString");
                    this.FilterCollections();
                }
            }
        }

        /// <summary>
        /// Flat list of selectable entries, created on first access and backing the sorted,
        /// filtered view built in InitializeCollections.
        /// </summary>
        public ObservableCollection<FunctionTreeItem> FunctionList
        {
            get
            {
                if (this.functionList == null)
                {
                    this.functionList = new WeakObservableCollection<FunctionTreeItem>();
                }

                return this.functionList;
            }
        }

        /// <summary>
        /// Created on first access with the change handler already attached, so every insert or
        /// removal updates the current item in the view and is saved to the settings.
        /// </summary>
        public ObservableCollection<FunctionTreeItem> RecentlyUsed
        {
            get
            {
                if (this.recentlyUsed == null)
                {
                    this.recentlyUsed = new WeakObservableCollection<FunctionTreeItem>();
                    this.recentlyUsed.CollectionChanged += this.OnRecentlyUsedCollectionChanged;
                }

                return this.recentlyUsed;
            }
        }

        public override IParametersViewModel ParameterViewModel
        {
            get
            {
                return this.FunctionViewModel.ParameterViewModel;
            }
        }

        /// <summary>
        /// The setter always calls the save/load notification afterwards, even when
        /// SetSelectedFunctionTreeItem returns early because the same item was assigned again.
        /// </summary>
        public override FunctionTreeItem SelectedFunctionTreeItem
        {
            get
            {
                return this.selectedFunctionTreeItem;
            }

            set
            {
                this.SetSelectedFunctionTreeItem(value);
                ParametersOrganizer.OnSaveLoadConditionsChanged();
            }
        }

        public string FunctionParametersControlSource
        {
            get
            {
                return this.activeFunctionSource;
            }

            set
            {
                if (this.activeFunctionSource != value)
                {
                    this.activeFunctionSource = value;
                    this.OnPropertyChanged("FunctionParametersControlSource");
                }
            }
        }

        public object FunctionParametersControlDataContext
        {
            get
            {
                return this.functionParametersControlDataContext;
            }

            set
            {
                if (this.functionParametersControlDataContext != value)
                {
                    this.functionParametersControlDataContext = value;
                    this.OnPropertyChanged("FunctionParametersControlDataContext");
                }
            }
        }

        /// <summary>
        /// Gives the class and its nested types access to the shared helper, which is created the
        /// first time this property is read.
        /// </summary>
        internal static InstantiationHelper Instantiator
        {
            get
            {
                return LazyInstantiator.Value;
            }
        }

        [NotNull]
        protected string RecentlyUsedSettingsKey
        {
            get
            {
                return this.recentlyUsedSettingsKey;
            }
        }

        private BlockingCollection<Action> StarterQueue
        {
            get
            {
                if (this.starterQueue == null)
                {
                    this.starterQueue = new BlockingCollection<Action>();

                    ProgressJob job = null;

                    Func<bool> isCompleted = () => this.starterQueue == null;
                    Func<Exception> error = () => null;
                    Action finished = () =>
                                          {
                                              this.starterQueue.CompleteAdding();
                                              this.starterQueue = null;
                                              this.starterThread = null;
                                              ApplicationJobManager.Instance.Remove(job);
                                          };

                    job = ProgressJob.Create(isCompleted, error, finished);
                    job.IsService = true;
                    job.Name = "Processing launcher";

                    ApplicationJobManager.Instance.Add(job);
                }

                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

                if (this.starterThread == null)
                {
                    this.starterThread = new Thread(
                        () =>
                            {
                                SynchronizationContext.SetSynchronizationContext(
                                    new DispatcherSynchronizationContext(dispatcher));

                                foreach (Action action in this.starterQueue.GetConsumingEnumerable())
                                {
                                    action();
                                }
                            });

                    this.starterThread.Name = "Processing launcher";
                    this.starterThread.Start();
                }

                return this.starterQueue;
            }
        }

        /// <summary>
        /// Returns the single cache object as the extension interface, creating it on first access.
        /// </summary>
        private FunctionViewModel.IFunctionViewModelExtension CachingExtension
        {
            get
            {
                if (this.intermediateResultCache == null)
                {
                    this.intermediateResultCache = new IntermediateResultCache();
                }

                return this.intermediateResultCache;
            }
        }

        /// <summary>
        /// Moves the selected entry to the front of the recent list, keeping at most five entries.
        /// An existing entry with the same Name is removed first, so an entry never appears twice.
        /// The list is then cut down to four before the insert. For example, with five entries and
        /// a new selection, index 4 is dropped and the new entry becomes index 0, which leaves
        /// five. Each removal and insert fires the change handler, so the settings are rewritten at
        /// every step.
        /// </summary>
        public void AddRecentlyUsed()
        {
            FunctionTreeItem item = this.SelectedFunctionTreeItem;

            if (item == null)
            {
                return;
            }

            for (int i = 0; i < this.RecentlyUsed.Count; i++)
            {
                if (this.RecentlyUsed[i].Name == item.Name)
                {
                    this.RecentlyUsed.RemoveAt(i);
                    break;
                }
            }

            for (int i = this.RecentlyUsed.Count - 1; i >= 4; i--)
            {
                this.RecentlyUsed.RemoveAt(i);
            }

            this.RecentlyUsed.Insert(0, item);

            this.UpdateRecentlyUsedSelection();
        }

        /// <summary>
        /// Reports whether the last function initialisation produced a function; subclasses may add
        /// further conditions.
        /// </summary>
        public virtual bool CanApplyProcessingFunction()
        {
            return this.IsFunctionAvailable;
        }

        /// <summary>
        /// Returns the first flat-list entry whose InternalName equals the given name exactly, or
        /// null when no entry matches. A null name also gives null.
        /// </summary>
        [CanBeNull]
        public FunctionTreeItem FindFunctionTreeItem(string functionName)
        {
            foreach (FunctionTreeItem item in this.FunctionList)
            {
                if (item.InternalName.Equals(functionName))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the entry under the root of the tree, with the same checks as AddMethodAt.
        /// </summary>
        public void AddMethodAtRoot(FunctionTreeItem functionTreeItem)
        {
            FunctionTreeItem root = this.FunctionsTree;

            this.AddMethodAt(root, functionTreeItem);
        }

        /// <summary>
        /// Throws when either argument is null or when the parent cannot be found by searching the
        /// tree from its root. Only available nodes of the new subtree, including its root, are
        /// copied into the flat list. The subtree is attached to the parent only after that.
        /// </summary>
        public void AddMethodAt(FunctionTreeItem parent, FunctionTreeItem functionTreeItem)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            if (functionTreeItem == null)
            {
                throw new ArgumentNullException("functionTreeItem");
            }

            bool contained = this.FunctionsTree.DescendantsAndSelf().Contains(parent);
            if (!contained)
            {
                throw new ArgumentException("parent is not currently part of the function tree.", "parent");
            }

            var available = functionTreeItem.DescendantsAndSelf().Where(node => node.IsAvailable);
            foreach (var item in available)
            {
                this.FunctionList.Add(item);
            }

            parent.Add(functionTreeItem);
        }

        /// <summary>
        /// Removes the entry and all its descendants from the flat list and the recent list, where
        /// each removal from the recent list triggers a save. It then walks the tree and stops at
        /// the first node that reports it held the entry. Removing an entry that is not in the tree
        /// only clears the flat lists.
        /// </summary>
        public void RemoveMethod(FunctionTreeItem functionTreeItem)
        {
            if (functionTreeItem == null)
            {
                throw new ArgumentNullException("functionTreeItem");
            }

            foreach (var item in functionTreeItem.DescendantsAndSelf())
            {
                this.FunctionList.Remove(item);
                this.RecentlyUsed.Remove(item);
            }

            foreach (var item in this.FunctionsTree.DescendantsAndSelf())
            {
                bool removed = item.Remove(functionTreeItem);

                if (removed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern: the real work is in Dispose(bool), and finalization is
        /// suppressed afterwards.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                this.starterQueue?.Dispose();
            }
        }

        private void AddConfiguredMethods(
            FunctionTreeItem root, IEnumerable<UIProcessingMethodsItem> collection)
        {
            foreach (UIProcessingMethodsItem curr in collection)
            {
                if (string.IsNullOrEmpty(curr.Source) && string.IsNullOrEmpty(curr.Function) &&
                    string.IsNullOrEmpty(curr.DataContext))
                {
                    FunctionTreeItem rootFunction = new FunctionTreeItem(
                        null, curr.Name, false, curr.VisibilityBinding, curr.IconSource, curr.HelpID);
                    rootFunction.IsEnabled = curr.IsEnabled;
                    root.Add(rootFunction);
                    this.AddConfiguredMethods(rootFunction, curr.Items);
                }
                else
                {
                    FunctionTreeItem leaf;
                    if (!string.IsNullOrEmpty(curr.DataContext) ||
                        !string.IsNullOrEmpty(curr.Source))
                    {
                        leaf = new FunctionTreeItem(
                            curr.Name,
                            curr.DataContext,
                            curr.Source,
                            curr.VisibilityBinding,
                            curr.IconSource,
                            curr.HelpID)
                        {
                            Value = curr.Function
                        };
                    }
                    else
                    {
                        leaf = new FunctionTreeItem(
                            curr.Function,
                            curr.Name,
                            true,
                            curr.VisibilityBinding,
                            curr.IconSource,
                            curr.HelpID);
                    }

                    leaf.IsEnabled = curr.IsEnabled;
                    root.Add(leaf);
                    this.FunctionList.Add(leaf);
                }
            }
        }

        private void FilterCollections()
        {
            this.functionCollectionView.Filter = this.FilterFunctionCollectionByString;
        }

        /// <summary>
        /// Filter predicate for the flat-list view. Entries that are not visible are always hidden.
        /// An empty filter shows every visible entry. Otherwise the text is matched as a
        /// case-insensitive substring of either Name or InternalName. For example, the filter
        /// "blur" matches an entry named "Gaussian Blur".
        /// </summary>
        private bool FilterFunctionCollectionByString(object item)
        {
            var functionTreeItem = item as FunctionTreeItem;
            if (functionTreeItem == null)
            {
                return false;
            }

            if (functionTreeItem.Visibility != System.Windows.Visibility.Visible)
            {
                return false;
            }

            if (string.IsNullOrEmpty(this.filterString))
            {
                return true;
            }

            if (functionTreeItem.Name.IndexOf(this.filterString, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (functionTreeItem.InternalName.IndexOf(
                    this.filterString,
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sorts the default view of the flat list by SortKey and then by Name. No filter is
        /// attached here; FilterCollections attaches one the first time FilterString changes.
        /// </summary>
        private void InitializeCollections()
        {
            this.functionCollectionView =
                (CollectionView)CollectionViewSource.GetDefaultView(this.FunctionList);
            this.functionCollectionView.SortDescriptions.Add(
                new SortDescription("SortKey", ListSortDirection.Ascending));
            this.functionCollectionView.SortDescriptions.Add(
                new SortDescription("Name", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Adds only the available descendants of the root, never the root itself. Any existing
        /// entries are cleared first.
        /// </summary>
        private void InitializeFunctionList()
        {
            this.FunctionList.Clear();

            IEnumerable<FunctionTreeItem> functions =
                from info in this.FunctionsTree.Descendants()
                where info.IsAvailable
                select info;
            this.FunctionList.AddEnumerable(functions);
        }

        /// <summary>
        /// The change handler is detached while the list is rebuilt. Otherwise the Clear and each
        /// Add would save a partial list back over the stored values. Keys are read from index 0
        /// upward, and reading stops at the first empty key. Keys that match no entry by
        /// InternalName are skipped, so fewer than five entries may load.
        /// </summary>
        private void LoadRecentlyUsedCollection()
        {
            this.RecentlyUsed.CollectionChanged -= this.OnRecentlyUsedCollectionChanged;
            this.RecentlyUsed.Clear();

            for (int i = 0; i < 5; i++)
            {
                string functionKey = this.initializationSettings.GetValue(
                    this.RecentlyUsedSettingsKey, "Function" + PropertyConverter.GetInvariantStringFromInt32(i), string.Empty);

                if (string.IsNullOrEmpty(functionKey))
                {
                    break;
                }

                foreach (var item in this.FunctionList)
                {
                    if (item.InternalName.Equals(functionKey))
                    {
                        this.recentlyUsed.Add(item);
                        break;
                    }
                }
            }

            this.RecentlyUsed.CollectionChanged += this.OnRecentlyUsedCollectionChanged;
        }

        private void SaveRecentlyUsedCollection()
        {
            // Clears all stored values before writing, so entries left over from a longer earlier
            // list do not remain.
            this.initializationSettings.ClearAllValuesStartingFromIndex(this.RecentlyUsedSettingsKey, 0);

            for (int i = 0; i < Math.Min(this.RecentlyUsed.Count, 5); i++)
            {
                FunctionTreeItem item = this.RecentlyUsed[i];
                string functionKey = item.InternalName;
                this.initializationSettings.SetValue(
                    this.RecentlyUsedSettingsKey,
                    "Function" + PropertyConverter.GetInvariantStringFromInt32(i),
                    functionKey);
            }
        }

        /// <summary>
        /// Runs on every change to the recent list. It updates the view's current item first and
        /// then saves the list.
        /// </summary>
        private void OnRecentlyUsedCollectionChanged(
            object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateRecentlyUsedSelection();
            this.SaveRecentlyUsedCollection();
        }

        private bool RecentlyUsedContains(FunctionTreeItem functionTreeItem)
        {
            string key = functionTreeItem.Name;
            foreach (FunctionTreeItem item in this.RecentlyUsed)
            {
                if (item.Name.Equals(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Assigning the current item again does nothing. Otherwise the preview is turned off and
        /// property-change notifications are held back until the switch is done. The outgoing
        /// entry's parameters are stored on that entry before the new function is built, so they
        /// can be restored when the user selects it again.
        /// </summary>
        private void SetSelectedFunctionTreeItem(FunctionTreeItem value)
        {
            if (value == this.selectedFunctionTreeItem)
            {
                return;
            }

            this.Preview.DeactivatePreview();

            this.SuspendPropertyChanged = true;

            // A null or unavailable item leaves the selection and the function unchanged; only the
            // recently-used cursor is updated.
            if (value != null && value.IsAvailable)
            {
                this.StoreFunctionProperties(this.selectedFunctionTreeItem);
                this.selectedFunctionTreeItem = value;

                // An entry with a DataContext key gets a view model type chosen through the
                // plug-in provider; any other entry gets the plain function view model.
                if (!string.IsNullOrEmpty(value.DataContext))
                {
                    this.InitializeFunctionWithCustomViewModel(value);
                }
                else
                {
                    this.InitializeFunctionWithDefaultViewModel(value);
                }
            }

            this.UpdateRecentlyUsedSelection();

            this.SuspendPropertyChanged = false;
        }

        /// <summary>
        /// Makes the current item of the recent list's default view follow the selection, or clears
        /// it when the selection is not in the list. It reads the field directly, so the list must
        /// already have been created, which the constructor ensures.
        /// </summary>
        private void UpdateRecentlyUsedSelection()
        {
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(this.recentlyUsed);
            if (this.recentlyUsed.Contains(this.selectedFunctionTreeItem))
            {
                view.MoveCurrentTo(this.selectedFunctionTreeItem);
            }
            else
            {
                view.MoveCurrentTo(null);
            }
        }

        /// <summary>
        /// The helper may replace the current view model with a plain one and hands it back through
        /// the ref argument. That replacement is assigned through the setter so it gets the cache.
        /// Success needs both a function and a view model object. Otherwise the entry is marked
        /// unavailable, removed from the tree and lists, and the error is reported.
        /// </summary>
        private void InitializeFunctionWithCustomViewModel(FunctionTreeItem value)
        {
            FunctionViewModel functionViewModel = this.FunctionViewModel;
            Tuple<FunctionBase, object> result = Instantiator.InstantiateFunctionAndViewModel(
                value, ref functionViewModel);
            this.FunctionViewModel = functionViewModel;
            if (result.Item1 != null && result.Item2 != null)
            {
                this.InitializeFunction(value, result.Item2, result.Item1, value.Source);
            }
            else
            {
                value.IsAvailable = false;
                this.RemoveMethod(value);
                ProcessingExceptionHandler.HandleException(
                    new InvalidOperationException(
                        "Function " + this.selectedFunctionTreeItem.Name +
                        " could not be instantiated!"),
                    null);
            }
        }

        /// <summary>
        /// On failure the entry is removed and the error reported. InitializeFunction still runs
        /// with a null function, which sets IsFunctionAvailable to false.
        /// </summary>
        private void InitializeFunctionWithDefaultViewModel(FunctionTreeItem value)
        {
            FunctionBase function = InstantiationHelper.InstantiateFunction((string)this.selectedFunctionTreeItem.Value);
            if (function == null)
            {
                value.IsAvailable = false;
                this.RemoveMethod(value);
                ProcessingExceptionHandler.HandleException(
                    new InvalidOperationException(
                        "Function " + this.selectedFunctionTreeItem.Name +
                        " could not be instantiated!"),
                    null);
            }

            this.InitializeFunction(value, null, function, null);
        }

        /// <summary>
        /// A view model that is a FunctionViewModel is used as it is and given the function. Any
        /// other value, including null, leads to the default view model. A control source is
        /// applied only when one is given and the view model has parameters. Stored values are
        /// restored only for entries that were set up and stored before.
        /// </summary>
        private void InitializeFunction(
            FunctionTreeItem value, object viewModel, FunctionBase function, string controlString)
        {
            if (!this.IsActive)
            {
                return;
            }

            this.SelectedFunction = function;
            this.IsFunctionAvailable = function != null;

            FunctionViewModel functionViewModel;

            if (viewModel is FunctionViewModel)
            {
                functionViewModel = (FunctionViewModel)viewModel;
                functionViewModel.Function = function;
            }
            else
            {
                functionViewModel = this.GetDefaultViewModel(function);
            }

            IParametersViewModel parametersViewModel = functionViewModel.ParameterViewModel;

            if (parametersViewModel != null && !string.IsNullOrEmpty(controlString))
            {
                parametersViewModel.FunctionParametersControlSource = controlString;
            }

            this.FunctionViewModel = functionViewModel;

            if (value.ProcessingParameterStorage != null)
            {
                this.RestoreFunctionProperties(value);
            }
        }

        /// <summary>
        /// Reuses the current view model and resets it when its type is exactly FunctionViewModel.
        /// A subclass from an earlier custom entry is replaced by a new plain instance, so custom
        /// view models are not reused for plain functions.
        /// </summary>
        private FunctionViewModel GetDefaultViewModel(FunctionBase function)
        {
            FunctionViewModel functionViewModel = this.FunctionViewModel;

            if (functionViewModel.GetType() != typeof(FunctionViewModel))
            {
                functionViewModel = new FunctionViewModel(function, true);
            }
            else
            {
                functionViewModel.Function = function;
                functionViewModel.Reset();
            }

            return functionViewModel;
        }

        /// <summary>
        /// Records the parameter storage, inputs and outputs of the current view model on the given
        /// entry. Nothing happens when there is no entry, such as on the first selection.
        /// </summary>
        private void StoreFunctionProperties(FunctionTreeItem treeItem)
        {
            FunctionViewModel functionViewModel = this.FunctionViewModel;
            if (treeItem != null && functionViewModel != null)
            {
                IEnumerable<DocumentBase> inputs, outputs;
                IXStorage store = functionViewModel.StoreFunctionProperties(null, out inputs, out outputs);
                treeItem.ProcessingParameterStorage = store;
                treeItem.SetInputs(inputs);
                treeItem.SetOutputs(outputs);
            }
        }

        /// <summary>
        /// Applies the inputs, outputs and parameter storage held on the entry to the current view
        /// model, in the opposite direction to StoreFunctionProperties.
        /// </summary>
        private void RestoreFunctionProperties(FunctionTreeItem treeItem)
        {
            FunctionViewModel functionViewModel = this.FunctionViewModel;
            if (treeItem != null && functionViewModel != null)
            {
                functionViewModel.RestoreFunctionProperties(
                    treeItem.GetInputs(), treeItem.GetOutputs(), treeItem.ProcessingParameterStorage);
            }
        }

        /// <summary>
        /// Hooks every plug-in's FunctionsRemoved event so the functions it removes are also taken
        /// out of the tree, the flat list and the recent list through RemoveMethod.
        /// </summary>
        private IReadOnlyCollection<FunctionTreePlugInBase> InitializePlugIns()
        {
            IReadOnlyCollection<FunctionTreePlugInBase> plugIns = FunctionTreePlugInBase.InitializePlugIns(
                this.FunctionsTree, FunctionTreePlugInKey);

            foreach (var plugIn in plugIns)
            {
                plugIn.FunctionsRemoved += (s, e) =>
                                               {
                                                   foreach (var removedFunction in e.Data)
                                                   {
                                                       this.RemoveMethod(removedFunction);
                                                   }
                                               };
            }

            return plugIns;
        }

        internal sealed class InstantiationHelper
        {
            /// <summary>
            /// Constructor signature with a single FunctionViewModel parameter, used to find view
            /// model types that wrap a standard function view model.
            /// </summary>
            private static readonly Type[] FunctionViewModelType = new[]
                                                                       {
                                                                           typeof(
                                                                               FunctionViewModel)
                                                                       };

            /// <summary>
            /// Asks the function manager first. If that gives null, it builds an object from the
            /// string and keeps it only when it is a FunctionBase, and returns null otherwise.
            /// </summary>
            public static FunctionBase InstantiateFunction(string functionString)
            {
                return FunctionManager.Instance.CreateFunctionInstance(functionString)
                       ?? Helpers.ObjectFromSource(functionString) as FunctionBase;
            }

            /// <summary>
            /// The entry's Value is used as the function string when it is a string, and its
            /// DataContext as the view model key.
            /// </summary>
            public Tuple<FunctionBase, object> InstantiateFunctionAndViewModel(FunctionTreeItem value, ref FunctionViewModel functionViewModel)
            {
                string key = value.Value as string;
                string viewKey = value.DataContext;

                return this.InstantiateFunctionAndViewModel(key, viewKey, ref functionViewModel);
            }

            /// <summary>
            /// Keeps the given view model only when its type is exactly FunctionViewModel;
            /// otherwise a new plain one is created.
            /// </summary>
            private static FunctionViewModel GetDefaultFunctionViewModel(FunctionViewModel functionViewModel)
            {
                if (functionViewModel == null || functionViewModel.GetType()
                    != typeof(FunctionViewModel))
                {
                    functionViewModel = new FunctionViewModel(true);
                }

                return functionViewModel;
            }

            /// <summary>
            /// Prefers a constructor taking a FunctionViewModel, passing in a plain view model that
            /// is also returned through the ref argument. If there is none, it tries a
            /// parameterless constructor. Any exception is logged and treated as failure, and a
            /// missing type or constructor returns null.
            /// </summary>
            private static object InstantiateViewModel(TypeInformation typeInformation, ref FunctionViewModel functionViewModel)
            {
                Type type = typeInformation.Type;

                try
                {
                    if (type != null)
                    {
                        ConstructorInfo constructor = type.GetConstructor(FunctionViewModelType);
                        if (constructor != null)
                        {
                            functionViewModel = GetDefaultFunctionViewModel(functionViewModel);
                            return constructor.Invoke(new object[] { functionViewModel });
                        }

                        constructor = type.GetConstructor(Type.EmptyTypes);

                        if (constructor != null)
                        {
                            return constructor.Invoke(new object[0]);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Warn(exception);
                }

                return null;
            }

            /// <summary>
            /// Tries each plug-in type whose DataContextEntry attribute matches the key. For each
            /// one that can be built, the function comes from the function string when one is
            /// given, otherwise from IGetFunction, and finally from the view model's own Function.
            /// The loop stops at the first candidate that gives a function. If none does, the
            /// result holds a null function and whatever view model was built last.
            /// </summary>
            private Tuple<FunctionBase, object> InstantiateFunctionAndViewModel(
                string functionString, string viewModelString, ref FunctionViewModel functionViewModel)
            {
                object viewModel = null;
                FunctionBase function = null;

                IPlugInProvider plugInProvider = ApplicationServiceProvider.Instance.GetService<IPlugInProvider>();
                IEnumerable<TypeInformation> viewModelTypes = plugInProvider.GetPlugInTypes(typeof(DataContextEntryAttribute));

                IEnumerable<TypeInformation> viewModelCandidates = viewModelTypes.Where(
                    ti =>
                    {
                        var attribute = ti.Attribute as DataContextEntryAttribute;
                        return attribute != null && attribute.IsOfKey(viewModelString);
                    });

                foreach (TypeInformation viewModelTypeInformation in viewModelCandidates)
                {
                    viewModel = InstantiateViewModel(viewModelTypeInformation, ref functionViewModel);
                    if (viewModel != null)
                    {
                        if (!string.IsNullOrEmpty(functionString))
                        {
                            function = InstantiateFunction(functionString);
                        }
                        else
                        {
                            var getFunction = viewModel as IGetFunction;
                            function = getFunction?.GetFunction();
                        }

                        if (function == null)
                        {
                            var viewModelWithFunction = viewModel as FunctionViewModel;
                            function = viewModelWithFunction?.Function;
                        }
                    }

                    if (function != null)
                    {
                        break;
                    }
                }

                return Tuple.Create(function, viewModel);
            }
        }

        /// <summary>
        /// Holds the intermediate result of the most recently decorated function so later runs can
        /// reuse it. The store keeps at most one entry.
        /// </summary>
        private sealed class IntermediateResultCache : FunctionViewModel.IFunctionViewModelExtension
        {
            private readonly Dictionary<string, object> intermediateResultsStore =
                new Dictionary<string, object>();

            private string key;

            /// <summary>
            /// Records the key of the core function when it is a FunctionBase. The getter and
            /// setter read the key field each time they are called, so they always use the key from
            /// the latest Decorate call.
            /// </summary>
            public GeneralizedFunctionBuilder Decorate(
                GeneralizedFunctionBuilder builder)
            {
                FunctionBase coreFunction = builder.GetFunction().CoreFunction as FunctionBase;
                if (coreFunction != null)
                {
                    this.key = coreFunction.Key;
                }

                return builder.WithIntermediateResults(
                    () => this.GetIntermediateResult(this.key),
                    intermediate => this.SetIntermediateResult(this.key, intermediate));
            }

            /// <summary>
            /// Adds no property view model factory of its own.
            /// </summary>
            IFunctionPropertyViewModelFactory
                FunctionViewModel.IFunctionViewModelExtension.GetFunctionPropertyViewModelFactory()
            {
                return null;
            }

            /// <summary>
            /// Returns the stored result for the key, or null when nothing is stored under it.
            /// </summary>
            private object GetIntermediateResult(string resultKey)
            {
                object obj;
                this.intermediateResultsStore.TryGetValue(resultKey, out obj);

                return obj;
            }

            /// <summary>
            /// Before storing, every disposable held in the store is disposed, except the incoming
            /// object, so passing the same result again keeps it alive. The store is then emptied.
            /// For example, storing r2 under B while r1 is held under A disposes r1 and leaves only
            /// B with r2. Passing null simply empties the cache.
            /// </summary>
            private void SetIntermediateResult(string resultKey, object intermediateResult)
            {
                var disposables = from anObject in this.intermediateResultsStore.Values.OfType<IDisposable>()
                                  where anObject != intermediateResult
                                  select anObject;
                foreach (IDisposable disposable in disposables)
                {
                    disposable.Dispose();
                }

                this.intermediateResultsStore.Clear();
                if (intermediateResult != null)
                {
                    this.intermediateResultsStore.Add(resultKey, intermediateResult);
                }
            }
        }
    }
}
