// Stand-in for the host application's job list (Zenlelio.Micro): progress jobs and the manager
// that holds the running ones.
using System;
using System.Collections.ObjectModel;

namespace Zenlelio.Micro
{
    public partial class ProgressJob
    {
        private Func<bool> isCompleted;

        private Func<Exception> error;

        private Action finished;

        public string Name { get; set; }

        /// <summary>
        /// A service job runs for as long as the application does and is not offered for cancel.
        /// </summary>
        public bool IsService { get; set; }

        public static ProgressJob Create(Func<bool> isCompleted, Func<Exception> error, Action finished)
        {
            return new ProgressJob { isCompleted = isCompleted, error = error, finished = finished };
        }
    }

    public partial class ApplicationJobManager
    {
        public static ApplicationJobManager Instance { get; } = new ApplicationJobManager();

        public ObservableCollection<ProgressJob> Jobs { get; } = new ObservableCollection<ProgressJob>();

        public void Add(ProgressJob job)
        {
            this.Jobs.Add(job);
        }

        public void Remove(ProgressJob job)
        {
            this.Jobs.Remove(job);
        }
    }
}
