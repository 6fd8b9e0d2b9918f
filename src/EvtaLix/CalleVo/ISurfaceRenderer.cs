using System;
using System.Threading.Tasks;


namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	/// <summary>
	/// Interface ISurfaceRenderer
	/// </summary>
	internal interface ISurfaceRenderer : IDisposable
	{
		/// <summary>
		/// Gets or sets a value indicating whether [are surface visible].
		/// </summary>
		/// <value>
		/// <c>true</c> if [are surface visible]; otherwise, <c>false</c>.
		/// </value>
		bool AreSurfacesVisible { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance
		/// is active. Used for activating/deactivating surfaceRenderer.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is mixed; otherwise, <c>false</c>.
		/// </value>
		bool IsInMixedMode { get; set; }

		/// <summary>
		/// Determines whether this instance is disposed.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
		/// </value>
		bool IsDisposed { get; }

		/// <summary>
		/// Gets or sets the precision.
		/// </summary>
		/// <value>
		/// The precision.
		/// </value>
		int Precision { get; set; }

		/// <summary>
		/// Gets or sets the eve data reader.
		/// </summary>
		/// <value>
		/// The EveDataReader of the SurfaceRenderer.
		/// </value>
		/// <remarks>
		/// <para>
		/// If the property is changed, the surface gets recalculated.
		/// </para>
		/// </remarks>
		EveDataReader Reader { get; set; }

		/// <summary>
		/// Stop the surface extraction of the Surface Renderer
		/// </summary>
		/// <returns>
		/// <para>
		/// True, surface extraction of the active SurfaceRenderer was stopped
		/// </para>
		/// </returns>
		Task AbortSurfaceExtraction();

		/// <summary>
		/// Recalculates all the surface.
		/// </summary>
		void RecalculateAllSurfaces();

		/// <summary>
		/// Recalculates the surface for the specified channel.
		/// </summary>
		/// <param name="channel">The channel.</param>
		void RecalculateSurface(int channel);

		/// <summary>
		/// Resumes the surface extraction of the aborted SurfaceRenderer
		/// </summary>
		void ResumeSurfaceExtraction();

		/// <summary>
		/// Updates the clipping.
		/// </summary>
		void UpdateClipping();

		/// <summary>
		/// Updates the colors.
		/// </summary>
		void UpdateColors();

		/// <summary>
		/// Updates the material properties.
		/// </summary>
		void UpdateMaterialProperties();

		/// <summary>
		/// Updates the visibilities.
		/// </summary>
		void UpdateVisibilities();

		/// <summary>
		/// Updates the surfaces.
		/// </summary>
		void UpdateSurfaces(bool appendJob);
	}
}
