using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
	/// <summary>
	/// Holds the DB provider information for Connectivity Module
	/// </summary>
	public interface IConnectivityDBProviders
	{
		ConnectivityDBProvider ConnectivityDBProvider { get; set; }

		/// <summary>
		/// Logs have a provider of their own, so they can live apart from channel data.
		/// </summary>
		ConnectivityDBProvider ConnectivityLogDBProvider { get; set; }

		ConnectivityDBProvider FsconnectChannelDBProvider { get; set; }
	}
}
