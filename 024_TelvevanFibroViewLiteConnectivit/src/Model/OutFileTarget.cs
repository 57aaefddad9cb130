using System.ComponentModel;
using Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	//============================== OutFileTarget enum ======================================
	/// <summary>
	/// OutFileTarget where will the  file be created
	/// </summary>
	public enum OutFileTarget
	{
		/// <summary>
		/// Current machine
		/// </summary>
		[LocalizedDescription(nameof(Resources.Connectivity_FileTarget_LocalMachine), typeof(Resources))]CurrentMachine,
		/// <summary>
		/// Share folder
		/// </summary>
		[LocalizedDescription(nameof(Resources.Connectivity_FileTarget_ShareFolder), typeof(Resources))]ShareFolder,
		/// <summary>
		/// FtpUpload
		/// </summary>
		[LocalizedDescription(nameof(Resources.Connectivity_FileTarget_FtpUpload), typeof(Resources))]FtpUpload,
		/// <summary>
		/// Secure FTP
		/// </summary>
		[Description("SFTP")]
		SFTP
	}
}
