// Stand-in for the host application's function runs (Zenlelio.Micro.Processing, .Reflection and
// .Components): a function's progress, outcome and cancellation as a run reports them, what a run
// is built with, and the attributes that describe a function and its properties. A run built to
// show in the job manager lists the function there while it runs; one built with the local event
// log writes its failure there; one built with the audit trail keeps the function's entry. The
// other decorations are kept by name.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenlelio.Micro.Processing
{
    public enum CompletionStatus
    {
        NotStarted,
        Running,
        Succeeded,
        Canceled,
        Failed
    }

    public abstract partial class FunctionBase : IDisposable
    {
        private readonly HashSet<string> decorations = new HashSet<string>();

        public string Name { get; set; }

        public string ProgressMessage { get; set; }

        public int ProgressPercentage { get; set; }

        public bool IsProgressIndeterminate { get; set; }

        public CompletionStatus CompletionStatus { get; private set; }

        public Exception LastError { get; private set; }

        /// <summary>
        /// The token of the run in progress.
        /// </summary>
        public CancellationToken CancellationToken { get; private set; }

        /// <summary>
        /// The function's audit trail entry, written after a run built with one succeeded.
        /// </summary>
        public IXStorage AuditTrail { get; private set; }

        /// <summary>
        /// Executes the function and records how it ended: canceled when the token asked it to
        /// stop, failed with the error it threw, else succeeded.
        /// </summary>
        public void Run(CancellationToken token)
        {
            this.CancellationToken = token;
            this.CompletionStatus = CompletionStatus.Running;
            ProgressJob job = null;
            if (this.decorations.Contains("ShowInJobManager"))
            {
                job = ProgressJob.Create(() => this.ProgressPercentage, () => this.ProgressMessage);
                job.Name = this.Name;
                ApplicationJobManager.Instance.Add(job);
            }

            try
            {
                this.Execute();
                token.ThrowIfCancellationRequested();
                this.CompletionStatus = CompletionStatus.Succeeded;
                if (this.decorations.Contains("AuditTrail") && this is IXPersistable persistable)
                {
                    this.AuditTrail = new XStorage(this.GetType().Name);
                    persistable.SaveToXml(this.AuditTrail);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                this.CompletionStatus = CompletionStatus.Canceled;
            }
            catch (Exception e)
            {
                this.CompletionStatus = CompletionStatus.Failed;
                this.LastError = e;
                if (this.decorations.Contains("LocalEventLog"))
                {
                    LocalEventLog.Instance.Add(LocalEventType.Error, e);
                }
            }
            finally
            {
                if (job != null)
                {
                    ApplicationJobManager.Instance.Remove(job);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        internal void Decorate(string decoration)
        {
            this.decorations.Add(decoration);
        }
    }

    public partial class GeneralizedFunctionBuilder
    {
        public GeneralizedFunctionBuilder WithAuditTrail() => this.With("AuditTrail");

        public GeneralizedFunctionBuilder WithApplicationMetadata() => this.With("ApplicationMetadata");

        public GeneralizedFunctionBuilder WithLocalEventLog() => this.With("LocalEventLog");

        public GeneralizedFunctionBuilder WithImageState() => this.With("ImageState");

        public GeneralizedFunctionBuilder WithShowInJobManager() => this.With("ShowInJobManager");

        private GeneralizedFunctionBuilder With(string decoration)
        {
            this.function.Decorate(decoration);
            return this;
        }
    }
}

namespace Zenlelio.Micro.Processing.Components
{
    /// <summary>
    /// A token that is cancelled when the function's run is, until the adapter is disposed.
    /// </summary>
    public sealed class CancellationAdapter : IDisposable
    {
        private readonly CancellationTokenSource source;

        private CancellationAdapter(CancellationToken token)
        {
            this.source = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        public CancellationToken Token => this.source.Token;

        public static CancellationAdapter Create(FunctionBase function)
        {
            return new CancellationAdapter(function.CancellationToken);
        }

        public void Dispose()
        {
            this.source.Dispose();
        }
    }
}

namespace Zenlelio.Micro.Processing.Reflection
{
    [Flags]
    public enum FunctionPropertyCategories
    {
        Standard = 1,
        Suggested = 2,
        Results = 4,
        AuditTrail = 8,
        Interactive = 16
    }

    /// <summary>
    /// Names a class as a processing function.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FunctionAttribute : Attribute
    {
        public FunctionAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Marks a property of a function with the categories it belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FunctionPropertyAttribute : Attribute
    {
        public FunctionPropertyAttribute(FunctionPropertyCategories categories)
        {
            this.Categories = categories;
        }

        public FunctionPropertyCategories Categories { get; }
    }
}
