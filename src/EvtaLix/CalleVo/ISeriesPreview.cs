using System;
using System.Windows.Input;

using Zenlelio.Micro.Imaging3D.ViewModels;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	/// <summary>
	/// The series preview interface.
	/// </summary>
	internal interface ISeriesPreview : IDisposable
	{
		/// <summary>
		/// Occurs, when the preview has been started.
		/// </summary>
		event EventHandler<PreviewEventArgs> PreviewStarting;

		/// <summary>
		/// Occurs, when the preview is stopped.
		/// </summary>
		event EventHandler<PreviewEventArgs> PreviewStopping;

		/// <summary>
		/// Gets a value indicating whether preview is enabled.
		/// </summary>
		bool IsPreviewEnabled { get; }

		/// <summary>
		/// Gets the start preview command.
		/// </summary>
		[NotNull]
		ICommand StartPreviewCommand { get; }

		/// <summary>
		/// Gets the stop preview command.
		/// </summary>
		[NotNull]
		ICommand StopPreviewCommand { get; }

		/// <summary>
		/// Starts the preview.
		/// </summary>
		/// <param name="series">
		/// The series.
		/// </param>
		void StartPreview([CanBeNull] Render3dSeries series);

		/// <summary>
		/// Stops the preview.
		/// </summary>
		void StopPreview();

		/// <summary>
		/// Indicates if the Start command can be executed for a given series.
		/// </summary>
		/// <param name="series">
		/// The series.
		/// </param>
		/// <returns>
		/// <c>true</c>, when the preview renderer can create this type of series; otherwise, <c>false</c>.
		/// </returns>
		bool CanStartPreview([CanBeNull] Render3dSeries series);
	}
}
