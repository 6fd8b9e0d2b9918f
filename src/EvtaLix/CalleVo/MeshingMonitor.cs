/*
 * Progress monitor handed to the mesher and polled by the progress job. Worked adds up the
 * reported percentages, and IsCanceled reflects the token given at construction.
 */
using System.Threading;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	internal class MeshingMonitor : arivis.eve.meshing.IProgressMonitor
	{
		private readonly CancellationToken token;

		public MeshingMonitor(CancellationToken token)
		{
			this.token = token;
		}

		/// <summary>
		/// This constructor keeps the default token, which never reports cancellation.
		/// </summary>
		public MeshingMonitor()
		{
			PercentageDone = 0;
		}

		public string CurrentSubTask { get; private set; }
		public bool IsCanceled
		{
			get
			{
				return token.IsCancellationRequested;
			}
		}

		public double PercentageCompleted
		{
			get { return PercentageDone; }
		}

		public double PercentageDone { get; private set; }
		string arivis.eve.meshing.IProgressMonitor.SubTask { get; set; }

		public void BeginTask(string name)
		{
			CurrentSubTask = name;
		}

		void arivis.eve.meshing.IProgressMonitor.Done() { }

		public void Worked(double percentageWorked)
		{
			// Increments are summed without clamping.
			PercentageDone += percentageWorked;
		}
	}
}
