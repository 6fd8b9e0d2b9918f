namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	/// <summary>
	/// Defines the interface for the service that provides information
	/// on video hardware diagnostics in use.
	/// </summary>
	internal interface IVideoHardwareInfoService
	{
		/// <summary>
		/// Gets the string containing the information about video hardware.
		/// </summary>
		/// <returns>String containing video hardware diagnostics.</returns>
		string GetVideoDiagnosticsText();
	}
}
