using System.Diagnostics.CodeAnalysis;
using System.Drawing;

using arivis.eve.model;

using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	/// <summary>
	/// Provide members of <see cref="ArivisRendererFacade" />
	/// to inject whenever the perform actions of <see cref="ArivisSeriesRenderer" />.
	/// </summary>
	/// <remarks>
	/// This interface is <b>not</b> supposed to be implemented
	/// and/or used directly outside of this compilation unit.
	/// </remarks>
	[SuppressMessage("ReSharper", "UnusedType.Global", Justification = "false positive")]
	internal interface IArivisSeriesRendererOwner
	{
		/// <summary>
		/// Gets the 'default' width of the render viewport.
		/// </summary>
		/// <remarks>
		/// The viewport size is defined by what
		/// <see cref="IArivisSeriesRendererOwner.GetFullScreenshot" /> provides,
		/// so the resolution of Image result also depends on viewport size.
		/// </remarks>
		int DefaultRenderWidth { get; }

		/// <summary>
		/// Gets the 'default' height of the render viewport.
		/// </summary>
		/// <remarks>
		/// <inheritdoc cref="DefaultRenderWidth" />
		/// </remarks>
		int DefaultRenderHeight { get; }

		/// <summary>
		/// Gets the <see cref="ImageDocument" /> used for surface extraction.
		/// </summary>
		ImageDocument Image { get; }

		/// <summary>
		/// Gets the logo ID used for displaying Arivis Vision4D Logo
		/// on exported Image results.
		/// </summary>
		int LogoId { get; }

		/// <summary>
		/// Gets or sets whether the logo identified by LogoId is shown on exported Image results.
		/// This is the only writable member of the owner, so a value set here stays in effect for
		/// every later render that goes through the same owner until it is set again.
		/// </summary>
		bool IsLogoVisible { get; set; }

		/// <summary>
		/// Creates <see cref="EveDataReader" /> for <see cref="EveModel" />
		/// offline dataset.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Offline Model is not available.
		/// </exception>
		[NotNull]
		EveDataReader CreateReader();

		/// <summary>
		/// Creates, loads and initializes <see cref="EveModel" />
		/// using offline dataset/*.aev/.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Offline Model is not available.
		///
		/// -or-
		///
		/// Failed to setup offline Model.
		/// </exception>
		[NotNull]
		EveModel CreateOfflineModel();

		/// <summary>
		/// Gets the <see cref="Bitmap" /> captured from the current
		/// render viewport.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Screenshot could not be taken.
		///
		/// -or-
		///
		/// Unsupported pixel depth.
		/// </exception>
		[NotNull]
		Bitmap GetFullScreenshot();
	}
}
