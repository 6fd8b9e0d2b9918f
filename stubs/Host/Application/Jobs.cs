// Stand-in for the host application's background jobs: a job with its progress, and the job
// manager that lists the running jobs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlelio.Micro
{
    public partial class ProgressJob
    {
        private readonly Func<double> progress;

        private ProgressJob(Task task, Action cancel, Func<double> progress)
        {
            this.Task = task;
            this.Cancel = cancel;
            this.progress = progress;
        }

        public Task Task { get; }

        public Action Cancel { get; }

        public string Name { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The job's progress in percent.
        /// </summary>
        public double Progress => this.progress();

        public static ProgressJob Create(Task task, Action cancel, Func<double> progress)
        {
            return new ProgressJob(task, cancel, progress);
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
                this.jobs.Add(job);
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
