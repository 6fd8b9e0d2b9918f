// Stand-in for the host application's job list, open-document list, commands and the localizer
// under its second name (Zenlelio.Micro).
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Zenlelio.Micro.Document;

namespace Zenlelio.Micro
{
    /// <summary>
    /// A running job the host lists with its name, message and progress in percent.
    /// </summary>
    public class ProgressJob
    {
        private Func<double> progress;
        private Func<string> details;

        public string Name { get; set; }

        public string Message { get; set; }

        public double Progress { get; private set; }

        public string Details { get; private set; }

        public Action Cancel { get; private set; }

        public static ProgressJob Create(Func<double> progress, Func<string> details, Action cancel = null)
        {
            return new ProgressJob { progress = progress, details = details, Cancel = cancel };
        }

        /// <summary>
        /// Reads the progress and details again.
        /// </summary>
        public void Update()
        {
            this.Progress = this.progress?.Invoke() ?? 0d;
            this.Details = this.details?.Invoke();
        }
    }

    public class ApplicationJobManager
    {
        public static ApplicationJobManager Instance { get; } = new ApplicationJobManager();

        public List<ProgressJob> Jobs { get; } = new List<ProgressJob>();

        public void Add(ProgressJob job)
        {
            lock (this.Jobs)
            {
                this.Jobs.Add(job);
            }
        }

        public void Remove(ProgressJob job)
        {
            lock (this.Jobs)
            {
                this.Jobs.Remove(job);
            }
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

    public static class Localizer
    {
        public static Controls.Localizer Instance => Controls.Localizer.Instance;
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
