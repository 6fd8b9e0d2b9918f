// Stand-in for the host application's background jobs: a job with its task and cancel, and the job
// manager that lists the running jobs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlelio.Micro
{
    public partial class ProgressJob
    {
        private ProgressJob(Task task, Action cancel)
        {
            this.Task = task;
            this.Cancel = cancel;
        }

        public Task Task { get; }

        public Action Cancel { get; }

        public string Name { get; set; }

        public string Message { get; set; }

        public static ProgressJob Create(Task task, Action cancel, Func<double> progress)
        {
            return new ProgressJob(task, cancel);
        }
    }

    public class ApplicationJobManager
    {
        private readonly List<ProgressJob> jobs = new List<ProgressJob>();

        public static ApplicationJobManager Instance { get; } = new ApplicationJobManager();

        public IReadOnlyList<ProgressJob> Jobs
        {
            get
            {
                lock (this.jobs)
                {
                    return this.jobs.ToArray();
                }
            }
        }

        public void Add(ProgressJob job)
        {
            lock (this.jobs)
            {
                // A job that is already listed stays listed once.
                if (!this.jobs.Contains(job))
                {
                    this.jobs.Add(job);
                }
            }
        }

        public void Remove(ProgressJob job)
        {
            lock (this.jobs)
            {
                this.jobs.Remove(job);
            }
        }
    }
}
