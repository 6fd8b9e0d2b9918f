using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	/// <summary>
	/// Interface ISeriesRenderer
	/// </summary>
	internal interface ISeriesRenderer : IDisposable
	{
		/// <summary>
		/// Gets the create series command.
		/// </summary>
		/// <value>
		/// The create series command.
		/// </value>
		[NotNull]
		ICommand CreateSeriesCommand { get; }

		/// <summary>
		/// Gets the start new snapshot command.
		/// </summary>
		/// <value>
		/// The start new snapshot command.
		/// </value>
		ICommand StartNewSnapshotCommand { get; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is running.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is running; otherwise, <c>false</c>.
		/// </value>
		bool IsRunning { get; set; }

		/// <summary>
		/// Check if a series can be created
		/// </summary>
		/// <param name="series">
		/// The series to create
		/// </param>
		/// <returns>
		/// Bool, if a series can be created
		/// </returns>
		bool CanCreateSeries([CanBeNull] Render3dSeries series);

		/// <summary>
		/// Tries to create a new image series for the given series.
		/// </summary>
		/// <param name="series">
		/// The series to create.
		/// </param>
		/// <param name="token">
		/// The cancellation token.
		/// </param>
		/// <returns>
		/// The newly created image document or <c>null</c>, if rendering was aborted.
		/// </returns>
		[CanBeNull]
		Task<ImageDocument> CreateSeriesAsync(
			[CanBeNull] Render3dSeries series,
			CancellationToken? token = null);

		/// <summary>
		/// Tries to create a view snapshot by capturing preview surface.
		/// </summary>
		/// <param name="size">
		/// The size of screenshot.
		/// </param>
		/// <param name="token">
		/// The cancellation token.
		/// </param>
		/// <param name="showResult">
		/// Set to true to display the snapshot image automatically after its creation.
		/// </param>
		/// <returns>
		/// The newly created image document or <c>null</c>, if rendering was cancelled.
		/// </returns>
		[CanBeNull]
		Task<ImageDocument> CreateSnapshotAsync(
			Size? size = null,
			CancellationToken? token = null,
			bool showResult = false);

		/// <summary>
		/// Abort the SurfaceRenderer
		/// </summary>
		/// <returns>
		/// All surface belonging to the
		/// SurfaceRenderer were removed from the model
		/// </returns>
		Task AbortAsync();
	}
}
