// Stand-in for the host application's processing functions (Zenlelio.Micro.Processing): the
// function base, the function manager, the builder that wraps a function for a run, and the
// handler that reports a failed run.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenlelio.Micro.Diagnostics;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.Processing
{
    public abstract partial class FunctionBase
    {
        /// <summary>
        /// Identifies the kind of function; the host keys cached results by it.
        /// </summary>
        public string Key => this.GetType().FullName;

        public void Execute()
        {
            this.ExecuteCore();
        }

        protected abstract void ExecuteCore();
    }

    /// <summary>
    /// A view model that supplies the function it edits.
    /// </summary>
    public partial interface IGetFunction
    {
        FunctionBase GetFunction();
    }

    public partial class FunctionManager
    {
        public static FunctionManager Instance { get; } = new FunctionManager();

        /// <summary>
        /// Creates the registered plug-in function whose type has the given full name, or returns
        /// null when none is registered under it.
        /// </summary>
        public FunctionBase CreateFunctionInstance(string functionName)
        {
            var plugInProvider = ApplicationServiceProvider.Instance.GetService<IPlugInProvider>();
            var type = plugInProvider?.GetPlugInTypes(typeof(PlugInAttribute))
                .Select(entry => entry.Type)
                .FirstOrDefault(t => typeof(FunctionBase).IsAssignableFrom(t) && t.FullName == functionName);
            return type == null ? null : (FunctionBase)Activator.CreateInstance(type, true);
        }
    }

    /// <summary>
    /// Wraps a function for a run. The intermediate-result callbacks are kept with the run; no
    /// stand-in function uses them.
    /// </summary>
    public partial class GeneralizedFunctionBuilder
    {
        private readonly FunctionBase function;

        private Func<object> getIntermediateResult;

        private Action<object> setIntermediateResult;

        public GeneralizedFunctionBuilder(FunctionBase function)
        {
            this.function = function;
        }

        public GeneralizedFunctionBuilder WithIntermediateResults(Func<object> get, Action<object> set)
        {
            this.getIntermediateResult = get;
            this.setIntermediateResult = set;
            return this;
        }

        public GeneralizedFunction GetFunction()
        {
            return new GeneralizedFunction(this.function);
        }
    }

    public partial class GeneralizedFunction
    {
        private readonly FunctionBase function;

        public GeneralizedFunction(FunctionBase function)
        {
            this.function = function;
        }

        public object CoreFunction => this.function;

        /// <summary>
        /// Runs the function on a worker thread.
        /// </summary>
        public Task StartTaskAsync(CancellationToken token)
        {
            return Task.Run(() => this.function.Run(token), token);
        }
    }

    public static partial class ProcessingExceptionHandler
    {
        private static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(ProcessingExceptionHandler));

        /// <summary>
        /// Reports a failure of a processing function; the host logs it.
        /// </summary>
        public static void HandleException(Exception exception, object source)
        {
            Logger.Error(exception);
        }
    }
}
