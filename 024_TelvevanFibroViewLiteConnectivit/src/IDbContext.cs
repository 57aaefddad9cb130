/*
 * Hands out Dapper repositories for channel, inbound, outbound, log, message, template and task
 * wizard records, along with raw connections and transactions. There are three connections: the
 * main one, an FS channel one and a log one. Only the main and FS channel connections have a
 * transaction method, and each takes an optional isolation level that defaults to null.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.Config;
using System.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
	public interface IDbContext
	{
		IDbTransaction BeginTransaction(IsolationLevel? il = null);

		IDbTransaction BeginFSChannelTransaction(IsolationLevel? il = null);

		IDapperRepository<ChannelInstance> ChannelRepo { get; }

		IDapperRepository<InBoundSetting> InBoundRepo { get; }

		IDapperRepository<OutBoundSetting> OutBoundRepo { get; }

		IDapperRepository<ChannelLog> ChannelLogRepo { get; }

		IDapperRepository<ChannelMessage> ChannelMessageRepo { get; }

		IDapperRepository<MessageTemplate> MessageTemplateRepo { get; }

		/// <summary>
		/// Task wizard jobs, kept in the connectivity store beside channel_message.
		/// </summary>
		IDapperRepository<TaskEditInfo> TaskEditInfoRepo { get; }

		IDbConnection GetConnection();
		IDbConnection GetFSChannelConnection();

		IDbConnection GetConnectionLog();
	}
}
