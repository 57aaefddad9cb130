/*
 * Declares a channel test engine that can start a test, run one to a result, fetch logs by string
 * id or clear, plus handling flags.
 */
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Connectivity
{
	/// <summary>
	/// Bit values let the options combine, e.g. 0x01 | 0x02 gives 3.
	/// </summary>
	[Flags]
	public enum MessageHandlingOptions
	{
		IgnoreDuplicateMessage = 0x01,
		SaveDuplicateMessageToDisk = 0x02
	}

	public interface IChannelTestEngine
	{
		Task<string> StartNewTest(ChannelTestRequest request);
		Task<TestResult> RunNewTest(ChannelTestRequest request);
		Task<System.Collections.Generic.IEnumerable<ChannelLog>> GetLogs(string id);
		void Clear();
	}
}
