using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	public enum DeviceType
	{
		/// <summary>
		/// Unknow device
		/// </summary>
		Unknown,

		/// <summary>
		/// FS502 device
		/// </summary>
		[DeviceTypeParams("A")]
		FS502,

		/// <summary>
		/// FS402 device
		/// </summary>
		[DeviceTypeParams("B")]
		FS402,

		/// <summary>
		/// FS502 Touch device
		/// </summary>
		[DeviceTypeParams("C")]
		FS502Touch,

		/// <summary>
		/// Desksolution device
		/// </summary>
		[DeviceTypeParams("D")]
		DeskSolution,

		/// <summary>
		/// FSEcho device
		/// </summary>
		[DeviceTypeParams("E")]
		FSEcho,

		/// <summary>
		/// FSStandAlone device
		/// </summary>
		[DeviceTypeParams("F")]
		FSStandAlone,

		/// <summary>
		/// FS530Compact device
		/// </summary>
		[DeviceTypeParams("G")]
		FS530Compact,

		/// <summary>
		/// FS430Mini device
		/// </summary>
		[DeviceTypeParams("H")]
		FS430Mini,

		/// <summary>
		/// FSPro device
		/// </summary>
		[DeviceTypeParams("J")]
		FSPro,

		/// <summary>
		/// FSHandy device
		/// </summary>
		[DeviceTypeParams("K")]
		FSHandy,

		/// <summary>
		/// FS430MiniPlus device
		/// </summary>
		[DeviceTypeParams("L")]
		FS430MiniPlus,

		/// <summary>
		/// FS630 device
		/// </summary>
		[DeviceTypeParams("M")]
		FS630,

		/// <summary>
		/// FS630 Prime device
		/// </summary>
		[DeviceTypeParams("M")]
		FS630Prime,

		/// <summary>
		/// FSQ device
		/// </summary>
		[DeviceTypeParams("N")]
		FSQ,

		/// <summary>
		/// B or C device
		/// </summary>
		[DeviceTypeParams("Z")]
		BdC,
	}
}
