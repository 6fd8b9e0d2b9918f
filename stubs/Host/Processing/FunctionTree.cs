// Stand-in for the host application's function tree (Zenlelio.Micro.Processing.ViewModels): tree
// items that hold their children, and the plug-ins that fill a tree registered under a key. The
// item's Visibility is kept in a plain field, so the class still loads where WPF is missing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Zenlelio.Micro.Document;
using Zenlelio.Micro.Reflection;
using Zenlelio.Micro.Utilities;

namespace Zenlelio.Micro.Processing.ViewModels
{
    public partial class FunctionTreeItem : ObservableCollection<FunctionTreeItem>
    {
        private string name;

        private bool isSelected;

        private bool isEnabled = true;

        private object visibility;

        private FunctionTreeItem parent;

        private IEnumerable<DocumentBase> inputs;

        private IEnumerable<DocumentBase> outputs;

        public FunctionTreeItem(string name)
        {
            this.InternalName = name;
            this.name = name;
        }

        public FunctionTreeItem(string name, string dataContext, string source, string visibilityBinding, string iconSource, string helpId)
            : this(name)
        {
            this.DataContext = dataContext;
            this.Source = source;
            this.VisibilityBinding = visibilityBinding;
            this.IconSource = iconSource;
            this.HelpId = helpId;
            this.IsAvailable = true;
        }

        public FunctionTreeItem(object value, string name, bool isAvailable, string visibilityBinding, string iconSource, string helpId)
            : this(name, null, null, visibilityBinding, iconSource, helpId)
        {
            this.Value = value;
            this.IsAvailable = isAvailable;
        }

        /// <summary>
        /// Raised on the root of the tree when an item in it is selected or deselected; the sender
        /// is that item.
        /// </summary>
        public event EventHandler SelectedItemChanged;

        /// <summary>
        /// The key the item was created with; Name is the text shown.
        /// </summary>
        public string InternalName { get; }

        public string Name
        {
            get => this.name;
            set => this.Set(ref this.name, value, nameof(this.Name));
        }

        /// <summary>
        /// What the item runs: for a function item, its "assembly;type" text.
        /// </summary>
        public object Value { get; set; }

        public string DataContext { get; }

        public string Source { get; }

        public string VisibilityBinding { get; }

        public string IconSource { get; }

        public string HelpId { get; }

        /// <summary>
        /// Only available items can be run; groups are not.
        /// </summary>
        public bool IsAvailable { get; set; }

        public bool IsEnabled
        {
            get => this.isEnabled;
            set => this.Set(ref this.isEnabled, value, nameof(this.IsEnabled));
        }

        public bool IsSelected
        {
            get => this.isSelected;
            set
            {
                if (this.Set(ref this.isSelected, value, nameof(this.IsSelected)))
                {
                    this.Root.SelectedItemChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Visibility Visibility
        {
            get => this.visibility is Visibility v ? v : Visibility.Visible;
            set
            {
                this.visibility = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.Visibility)));
            }
        }

        /// <summary>
        /// The function settings stored when the item was last left.
        /// </summary>
        public IXStorage ProcessingParameterStorage { get; set; }

        private FunctionTreeItem Root => this.parent == null ? this : this.parent.Root;

        /// <summary>
        /// Orders the item in sorted lists before its name does.
        /// </summary>
        public string SortKey { get; set; }

        public IEnumerable<DocumentBase> GetInputs() => this.inputs;

        public void SetInputs(IEnumerable<DocumentBase> documents) => this.inputs = documents;

        public IEnumerable<DocumentBase> GetOutputs() => this.outputs;

        public void SetOutputs(IEnumerable<DocumentBase> documents) => this.outputs = documents;

        protected override void InsertItem(int index, FunctionTreeItem item)
        {
            item.parent = this;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, FunctionTreeItem item)
        {
            this[index].parent = null;
            item.parent = this;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.parent = null;
            }

            base.ClearItems();
        }

        private bool Set<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    /// <summary>
    /// A plug-in that adds functions to a function tree. InitializePlugIns creates every plug-in
    /// registered for the tree's key and lets it fill the tree.
    /// </summary>
    public abstract partial class FunctionTreePlugInBase
    {
        public event EventHandler<DataEventArgs<IEnumerable<FunctionTreeItem>>> FunctionsRemoved;

        protected FunctionTreeItem TargetTree { get; private set; }

        public static IReadOnlyCollection<FunctionTreePlugInBase> InitializePlugIns(FunctionTreeItem tree, string key)
        {
            var plugInProvider = ApplicationServiceProvider.Instance.GetService<IPlugInProvider>();
            var plugIns = plugInProvider.GetPlugInTypes(typeof(PlugInAttribute))
                .Where(entry => ((PlugInAttribute)entry.Attribute).PlugInType == typeof(FunctionTreePlugInBase)
                                && ((PlugInAttribute)entry.Attribute).Key == key)
                .Select(entry => (FunctionTreePlugInBase)Activator.CreateInstance(entry.Type, true))
                .ToList();

            foreach (var plugIn in plugIns)
            {
                plugIn.TargetTree = tree;
                plugIn.AddFunctionsToTargetTree();
            }

            return plugIns;
        }

        protected abstract void AddFunctionsToTargetTree();
    }
}
