// Stand-in for the host application's job updates, open-document list and commands
// (Zenlelio.Micro).
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Zenlelio.Micro.Document;

namespace Zenlelio.Micro
{
    public partial class ProgressJob
    {
        private Func<string> details;

        public event EventHandler Updated;

        public string Details => this.details?.Invoke();

        public static ProgressJob Create(Func<double> progress, Func<string> details, Action cancel = null)
        {
            return new ProgressJob(null, cancel, progress) { details = details };
        }

        /// <summary>
        /// Tells the host's job list to read the progress and details again.
        /// </summary>
        public void Update()
        {
            this.Updated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class OpenDocumentsManager
    {
        public static OpenDocumentsManager Instance { get; } = new OpenDocumentsManager();

        public List<DocumentBase> OpenDocuments { get; } = new List<DocumentBase>();

        public void AddDocument(DocumentBase document)
        {
            this.OpenDocuments.Add(document);
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => this.canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => this.execute(parameter);
    }
}

namespace Zenlelio.Micro.Processing.GUI.Jobs { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Processing.Analysis.Logger { internal static class NamespaceMarker { } }
