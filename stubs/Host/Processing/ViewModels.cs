// Stand-in for the host application's processing view models
// (Zenlelio.Micro.Processing.ViewModels): the base of a processing tool, which follows the
// function selected in its function tree and runs it, and the view model of one function with
// its parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Zenlelio.Micro.Application.ViewModels;
using Zenlelio.Micro.Diagnostics;
using Zenlelio.Micro.Document;

namespace Zenlelio.Micro.Processing.ViewModels
{
    public abstract partial class ProcessingViewModelBase : ViewModelBase
    {
        protected static readonly ILog2 Log = Log4NetWrapper.GetLogger(typeof(ProcessingViewModelBase));

        private FunctionViewModel functionViewModel;

        private FunctionBase selectedFunction;

        protected ProcessingViewModelBase()
        {
            // Selecting an item that names a function selects that function; selecting a group
            // does not.
            this.FunctionsTree.SelectedItemChanged += (sender, e) =>
            {
                var item = (FunctionTreeItem)sender;
                if (item.IsSelected && (item.Value != null || !string.IsNullOrEmpty(item.DataContext)))
                {
                    this.SelectedFunctionTreeItem = item;
                }
            };
        }

        /// <summary>
        /// The root of the function tree; its children are the top-level items.
        /// </summary>
        public FunctionTreeItem FunctionsTree { get; } = new FunctionTreeItem("FunctionsTree");

        public FunctionViewModel FunctionViewModel
        {
            get => this.functionViewModel;
            set
            {
                this.functionViewModel = value;
                this.OnPropertyChanged(nameof(this.FunctionViewModel));
            }
        }

        public abstract IParametersViewModel ParameterViewModel { get; }

        public abstract FunctionTreeItem SelectedFunctionTreeItem { get; set; }

        public FunctionBase SelectedFunction
        {
            get => this.selectedFunction;
            set
            {
                this.selectedFunction = value;
                this.OnPropertyChanged(nameof(this.SelectedFunction));
            }
        }

        public bool IsFunctionAvailable { get; set; }

        /// <summary>
        /// False until the tool is set up; the tool builds no function before.
        /// </summary>
        public bool IsActive { get; set; }

        public Preview Preview { get; } = new Preview();

        /// <summary>
        /// Runs the selected function, wrapped by the function view model's extensions, on a
        /// worker thread; a failure goes to the processing exception handler.
        /// </summary>
        public void ApplyProcessingFunction()
        {
            var builder = new GeneralizedFunctionBuilder(this.SelectedFunction);
            foreach (var extension in this.FunctionViewModel?.InstanceExtensions ?? new List<FunctionViewModel.IFunctionViewModelExtension>())
            {
                builder = extension.Decorate(builder);
            }

            builder.GetFunction().StartTaskAsync(CancellationToken.None).ContinueWith(
                task => ProcessingExceptionHandler.HandleException(task.Exception, this),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// The live preview of the selected function.
    /// </summary>
    public partial class Preview
    {
        public bool IsActive { get; set; }

        public void DeactivatePreview()
        {
            this.IsActive = false;
        }
    }

    public partial interface IParametersViewModel
    {
        /// <summary>
        /// The "assembly;type" text of the control that edits the function's parameters.
        /// </summary>
        string FunctionParametersControlSource { get; set; }
    }

    public partial class ParametersViewModel : ViewModelBase, IParametersViewModel
    {
        public string FunctionParametersControlSource { get; set; }
    }

    /// <summary>
    /// Creates the view models of a function's properties.
    /// </summary>
    public partial interface IFunctionPropertyViewModelFactory
    {
    }

    /// <summary>
    /// The view model of one function. Its settings are the function's public read-write
    /// properties of simple types; its documents are the ones named Input... and Output....
    /// </summary>
    public partial class FunctionViewModel : ViewModelBase
    {
        public FunctionViewModel(bool isInteractive)
            : this(null, isInteractive)
        {
        }

        public FunctionViewModel(FunctionBase function, bool isInteractive)
        {
            this.Function = function;
            this.IsInteractive = isInteractive;
        }

        /// <summary>
        /// Changes how a function is built for a run, and how its properties are shown.
        /// </summary>
        public partial interface IFunctionViewModelExtension
        {
            GeneralizedFunctionBuilder Decorate(GeneralizedFunctionBuilder builder);

            IFunctionPropertyViewModelFactory GetFunctionPropertyViewModelFactory();
        }

        public bool IsInteractive { get; }

        public List<IFunctionViewModelExtension> InstanceExtensions { get; } = new List<IFunctionViewModelExtension>();

        public FunctionBase Function { get; set; }

        public IParametersViewModel ParameterViewModel { get; private set; } = new ParametersViewModel();

        /// <summary>
        /// Brings the parameter view back to its default.
        /// </summary>
        public void Reset()
        {
            this.ParameterViewModel = new ParametersViewModel();
        }

        public IXStorage StoreFunctionProperties(IXStorage storage, out IEnumerable<DocumentBase> inputs, out IEnumerable<DocumentBase> outputs)
        {
            var store = storage ?? new XStorage("Function");
            inputs = this.Documents("Input").Select(p => (DocumentBase)p.GetValue(this.Function)).ToList();
            outputs = this.Documents("Output").Select(p => (DocumentBase)p.GetValue(this.Function)).ToList();
            foreach (var property in this.Settings())
            {
                store.SetAttributeValue(property.Name, property.GetValue(this.Function));
            }

            return store;
        }

        public void RestoreFunctionProperties(IEnumerable<DocumentBase> inputs, IEnumerable<DocumentBase> outputs, IXStorage storage)
        {
            foreach (var pair in this.Documents("Input").Zip(inputs ?? new DocumentBase[0], Tuple.Create)
                .Concat(this.Documents("Output").Zip(outputs ?? new DocumentBase[0], Tuple.Create)))
            {
                pair.Item1.SetValue(this.Function, pair.Item2);
            }

            foreach (var property in this.Settings())
            {
                var text = storage.GetAttributeValue<string>(property.Name, null);
                if (text != null)
                {
                    var value = property.PropertyType.IsEnum
                                    ? Enum.Parse(property.PropertyType, text)
                                    : Convert.ChangeType(text, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                    property.SetValue(this.Function, value);
                }
            }
        }

        private IEnumerable<PropertyInfo> Properties()
        {
            return this.Function?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                       .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                   ?? Enumerable.Empty<PropertyInfo>();
        }

        private IEnumerable<PropertyInfo> Documents(string prefix)
        {
            return this.Properties().Where(p => typeof(DocumentBase).IsAssignableFrom(p.PropertyType) && p.Name.StartsWith(prefix));
        }

        private IEnumerable<PropertyInfo> Settings()
        {
            return this.Properties().Where(p => p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string));
        }
    }
}
