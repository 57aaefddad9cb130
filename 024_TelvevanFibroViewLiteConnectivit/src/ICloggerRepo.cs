/*
 * Extends IClogger with an asynchronous lookup of channel logs by integer channel id.
 */
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.Core.Connectivity;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Connectivity
{
	public interface ICloggerRepo : IClogger
	{
		Task<IEnumerable<ChannelLog>> GetAllLogs(int channelId);
	}
}
