/*
 * Declares the asynchronous client contract for integration channels, grouped into channel
 * management, message storage and statistics, test runs, and import, clone and resend. Most
 * mutating calls return a bool outcome. Adding or cloning a channel returns the resulting
 * instance, and saving a message returns an id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;

namespace Telvevan.FibroViewLite.Client
{
    public interface IConnectivityService
    {
        #region Channel
        Task<ChannelInstance> GetChannel(int id);

        Task<ChannelInstance> AddChannel(ChannelInstance channel);

        Task<bool> UpdateChannel(ChannelInstance channel);

        Task<bool> UpdateChannelSupportpatientsearch(int id, bool supportPatientSearch);

        Task<IEnumerable<ChannelInstance>> GetAllChannels();

        Task<bool> DeleteChannel(int id);

        /// <summary>
        /// The target status is passed directly, and comments is optional with a default of null.
        /// </summary>
        Task<bool> UpdateChannelStatus(int id, ChannelStatus targetStatus, string comments = null);

        /// <summary>
        /// Takes the owning channel id, the inbound setting's own id and the new setting.
        /// </summary>
        Task<bool> UpdateInBound(int channelId, int id, InBoundSetting setting);

        /// <summary>
        /// Same shape as UpdateInBound, for the outbound side.
        /// </summary>
        Task<bool> UpdateOutBound(int channelId, int id, OutBoundSetting setting);

        #endregion Channel

        #region Message

        Task<bool> AddChannelLog(ChannelLog channelLog);

        /// <summary>
        /// Save a channel message to the local database.
        /// </summary>
        /// <param name="channelMessage">Target channel message to save.</param>
        /// <returns>Id of the saved message.</returns>
        Task<int> UpsertChannelMessage(ChannelMessage channelMessage);

        Task<IEnumerable<ChannelMessage>> GetUnprocessedChannelMessages(int channelId);

        Task<ChannelMessage> GetMessageById(int id);

        /// <summary>
        /// Paging is by page size and page index, and the filter narrows which messages are paged.
        /// </summary>
        Task<PaginationResponse<ChannelMessage>> QueryMessage(int pageSize, int pageIndex, ChannelMessageFilter filter);

        /// <summary>
        /// limit is a nullable int with a default of 200, so omitting it and passing null are
        /// different calls.
        /// </summary>
        Task<IEnumerable<ChannelLog>> GetChannelLogs(int channelId, int? limit = 200);

        Task<ChannelStatistic> GetChannelStatistic(int channelId);

        Task<IEnumerable<ChannelStatistic>> GetChannelStatistics();

        #endregion Message

        #region Test

        Task<string> StartTestRun(int channelId, string rawMessage = null);

        /// <summary>
        /// Both optional parameters have defaults: no raw message (null) and ContentTypes.MSH.
        /// </summary>
        Task<TestResultClient> RunNewTest(int channelId, string rawMessage = null, ContentTypes contentType = ContentTypes.MSH);

        Task<IEnumerable<ChannelLog>> GetTestRunLogs(string testid);

        Task ClearTestLog();

        #endregion Test

        #region Import/Export

        Task<bool> Import(IEnumerable<ChannelInstance> channels);

        Task<ChannelInstance> Clone(ChannelInstance channel);

        Task<IEnumerable<string>> GetExternalIds(int channelid);

        Task<bool> Resend(int channelId, ChannelMessage message);

        Task<bool> UpdateScript(int channelId, ChannelInstance script);

        #endregion Import/Export

        /// <summary>
        /// Duplication is checked within one channel by external id.
        /// </summary>
        Task<bool> IsDuplicatedMessage(int channelId, string externalId);

        Task<bool> UpdateChannelEnableDetailLog(int iD, bool enableDetailedLog);

        //清除历史日志
        Task<bool> CleanLog(int channelId);

        Task<bool> CheckMessageRetention(int iD);
    }
}
