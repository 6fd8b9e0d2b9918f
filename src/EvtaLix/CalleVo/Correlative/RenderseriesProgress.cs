/*
 * Tracks frame progress for the render series export and carries the export's cancellation token.
 * BeginTask sets the total, and Worked adds to the count and raises ProgressChanged, which the
 * export uses to refresh its job display.
 */
using arivis.amber;
using System;
using System.Threading;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    internal class RenderseriesProgress : IProgressMonitor, ICancellationSource
    {
        #region Fields

        private CancellationToken cancellationToken;
        private int workItems = 0;
        private int worked = 0;

        #endregion Fields

        #region Properties

        public CancellationToken Token { get { return cancellationToken; } }
        /// <summary>
        /// The ratio runs from 0 to 1; before BeginTask, the float division 0/0 gives NaN.
        /// </summary>
        public float Progress { get { return worked / (float)workItems; } }

        #endregion Properties

        #region Events

        public event EventHandler ProgressChanged;

        #endregion Events

        #region Constructors

        public RenderseriesProgress(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        #endregion Constructors

        #region Methods

        public void BeginTask(string taskName, int workItems)
        {
            this.workItems = workItems;
            this.worked = 0;
        }

        /// <summary>
        /// Done raises no ProgressChanged event, so listeners keep the last value reported by
        /// Worked.
        /// </summary>
        public void Done()
        {
            this.worked = this.workItems;
        }

        public void SetDetails(string details)
        {
        }

        public void Worked(int amount)
        {
            this.worked += amount;
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion Methods
    }
}
