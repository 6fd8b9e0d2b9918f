// Stand-in for the host application's service jobs (Zenlelio.Micro): a job that is done when its
// condition says so, as the processing launcher creates it.
using System;

namespace Zenlelio.Micro
{
    public partial class ProgressJob
    {
        private Func<Exception> error;

        private Action finished;

        /// <summary>
        /// A service job runs for as long as its owner needs it and is not offered for cancel.
        /// </summary>
        public bool IsService { get; set; }

        /// <summary>
        /// The job's error and finished action are kept for the job list.
        /// </summary>
        public static ProgressJob Create(Func<bool> isCompleted, Func<Exception> error, Action finished)
        {
            return new ProgressJob(null, null) { error = error, finished = finished };
        }
    }
}
