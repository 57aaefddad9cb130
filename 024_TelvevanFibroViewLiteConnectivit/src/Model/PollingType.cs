using Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	//============================== Polling type enum ======================================
	/// <summary>
	/// Polling Type
	/// </summary>
	public enum PollingType
	{
		/// <summary>
		/// Order fixes the numeric values: WindowsTimer is 0, Quartz 1.
		/// </summary>
		[LocalizedDescription(nameof(Resources.Connectivity_Field_WindowsTimer), typeof(Resources))]
		WindowsTimer,
		[LocalizedDescription(nameof(Resources.Connectivity_Field_Quartz), typeof(Resources))]
		Quartz,

		// Name the DB polling listener uses for WindowsTimer.
		[System.ComponentModel.Browsable(false), LocalizedDescription(nameof(Resources.Connectivity_Field_WindowsTimer), typeof(Resources))]
		TimerInterval = WindowsTimer
	}
}
