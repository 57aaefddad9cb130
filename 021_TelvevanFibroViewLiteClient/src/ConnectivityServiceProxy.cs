/*
 * Client-side proxy that turns each channel operation into an HTTP call against the endpoint in
 * Url, using the shared http client from DataServiceProxy. InitQueryUrl fills the action names
 * that several methods splice into their routes; until it has run, those segments format as empty
 * strings. Failures reach callers in three main ways. Read methods check HasError and throw an
 * Exception carrying the server's error text. Many update methods catch any exception and return
 * false. The remaining calls rethrow transport errors and return result.Value without checking
 * HasError.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace Telvevan.FibroViewLite.Client
{
    public class ConnectivityServiceProxy : DataServiceProxy<ChannelInstance>, IConnectivityService
    {
        /// <summary>
        /// Route segments for the custom actions; each stays null until InitQueryUrl assigns it.
        /// </summary>
        string action_getmessage_byid;
        string action_querymessage;
        string action_getexternalids;
        string action_update_script;
        string action_check_duplicated;

        public ConnectivityServiceProxy(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
        { }

        /// <summary>
        /// action_create, action_update and action_delete are base-class fields; UpdateChannel
        /// below appends action_update itself.
        /// </summary>
        public override void InitQueryUrl()
        {
            action_create = "createchannel";
            action_update = "updatechannel";
            action_delete = "deletechannel";
            action_getmessage_byid = "getmessagebyid";
            action_querymessage = "querymessage";
            action_getexternalids = "externalids";
            action_update_script = "updatescript";
            action_check_duplicated = "isduplicated";
        }

        public Task<ChannelInstance> AddChannel(ChannelInstance channel)
        {
            // Delegates to the base Create, so the base class's error handling decides what a
            // failed add does.
            return Create(channel);
        }

        public async Task<bool> DeleteChannel(int id)
        {
            try
            {
                // Any exception from the base Delete becomes false, so a caller cannot tell a
                // rejected delete from an unreachable server.
                return await Delete(id.ToString());
            }
            catch
            {
                return false;
            }
        }

        public async Task<IEnumerable<ChannelInstance>> GetAllChannels()
        {
            var result = await http.Get<IEnumerable<ChannelInstance>>(Url + "//allchannels");
            // A result with HasError is turned into a plain Exception carrying only result.Error,
            // so a server failure reaches the caller as a throw rather than as a null list.
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);

        }

        public async Task<ChannelInstance> GetChannel(int id)
        {
            var result = await http.Get<ChannelInstance>(string.Format("{0}//getchannel/{1}", Url, id));
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);
        }

        public async Task<bool> UpdateChannelSupportpatientsearch(int id, bool supportPatientSearch)
        {
            try
            {
                // string.Format renders the bool as True or False in the path. Any thrown
                // exception yields false, and result.Value is returned without checking HasError.
                var result = await http.Post<bool>(string.Format("{0}//updatechannelsupportPatientSearch/{1}/{2}", Url, id, supportPatientSearch), null);
                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> UpdateChannelStatus(int id, ChannelStatus targetStatus, string comments = null)
        {
            try
            {
                // Comments are cut to their first 100 characters and URL-encoded for the query
                // string. A 250-character note sends characters 0 to 99. A null note makes
                // UrlEncode return null, so the query ends in an empty comments=.
                var result = await http.Post<bool>(string.Format("{0}//updatechannelstatus/{1}/status/{2}?comments={3}", Url, id, targetStatus, HttpUtility.UrlEncode(comments?.Substring(0, Math.Min(100, comments.Length)))), null);
                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }

        }

        public async Task<bool> UpdateInBound(int channelId, int id, InBoundSetting setting)
        {
            try
            {
                // The setting travels in the body, while channelId and the setting id form the
                // path; any exception becomes false.
                var result = await http.Post<bool>(string.Format("{0}//channel/{1}/inbound/{2}", Url, channelId, id), setting);
                return result.Value;

            }
            catch (Exception)
            {

                return false;
            }
        }

        public async Task<bool> UpdateOutBound(int channelId, int id, OutBoundSetting setting)
        {
            try
            {
                // Same shape as UpdateInBound, posting an OutBoundSetting to the outbound route.
                var result = await http.Post<bool>(string.Format("{0}//channel/{1}/outbound/{2}", Url, channelId, id), setting);
                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public async Task<bool> AddChannelLog(ChannelLog channelLog)
        {
            try
            {
                // Goes through the base PostInternal rather than calling http.Post directly;
                // whatever it throws is turned into false.
                return await PostInternal<bool, ChannelLog>(Url + "//createchannellog", channelLog);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<int> UpsertChannelMessage(ChannelMessage channelMessage)
        {
            try
            {
                // Returns the int the server sends back for the upserted message. HasError is not
                // checked, so an error result yields whatever Value holds, and the catch only
                // rethrows.
                return (await http.Post<int>(Url + "//upsertchannelmessage", channelMessage)).Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<ChannelMessage> GetMessageById(int id)
        {
            // A non-positive id short-circuits to null without a request, whereas a server error
            // for a positive id throws.
            if (id <= 0) return null;
            var result = await http.Get<ChannelMessage>(string.Format("{0}//{1}/{2}", Url, action_getmessage_byid, id));
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);
        }

        public async Task<IEnumerable<ChannelMessage>> GetUnprocessedChannelMessages(int channelId)
        {
            var result = await http.Get<IEnumerable<ChannelMessage>>(string.Format("{0}//getunprocessedchannelmessages/{1}", Url, channelId));
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);
        }

        public async Task<IEnumerable<ChannelLog>> GetChannelLogs(int channelId, int? limit)
        {
            // A null limit formats as an empty string and gives ?limit= with no value; a limit of
            // 50 gives ?limit=50.
            var result = await http.Get<IEnumerable<ChannelLog>>(string.Format("{0}//getchannellogs/{1}?limit={2}", Url, channelId, limit));
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);
        }


        public async Task<ChannelStatistic> GetChannelStatistic(int channelId)
        {
            var result = await http.Get<ChannelStatistic>(string.Format("{0}//getchannelstatistic/{1}", Url, channelId));
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);

        }

        public async Task<IEnumerable<ChannelStatistic>> GetChannelStatistics()
        {
            var result = await http.Get<IEnumerable<ChannelStatistic>>(Url + "//getchannelstatistics");
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);
        }

        public async Task<string> StartTestRun(int channelId, string rawMessage = null)
        {
            try
            {
                // Only the channel and raw message are set, so ContentType goes out with its
                // default value; the string the server returns is handed back as is.
                return (await http.Post<string>(Url + "//channeltest", new ChannelTestRequest()
                {
                    ChannelId = channelId,
                    RawMessage = rawMessage
                })).Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<TestResultClient> RunNewTest(int channelId, string rawMessage = null, ContentTypes contentType = default(ContentTypes))
        {
            try
            {
                // Unlike StartTestRun, this also sends the content type, which is
                // default(ContentTypes) when the caller omits it, and expects a TestResultClient
                // back.
                return (await http.Post<TestResultClient>(Url + "//channelruntest", new ChannelTestRequest()
                {
                    ChannelId = channelId,
                    RawMessage = rawMessage,
                    ContentType = contentType
                })).Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<IEnumerable<ChannelLog>> GetTestRunLogs(string testid)
        {
            try
            {
                // testid is appended to the path as is, without URL encoding.
                return (await http.Get<IEnumerable<ChannelLog>>(Url + "//channeltestlogs/" + testid)).Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task ClearTestLog()
        {
            try
            {
                // Sends a DELETE to the clear route; any failure thrown by http.Delete propagates
                // to the caller.
                await http.Delete(Url + "//channeltestlogsclear");
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<bool> Import(IEnumerable<ChannelInstance> channels)
        {
            try
            {

                // Posts the whole channel collection in one request and returns the server's bool.
                var result = (await http.Post<bool>(Url + "//importchannel", channels));
                return result.Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<ChannelInstance> Clone(ChannelInstance channel)
        {
            try
            {
                // Returns the ChannelInstance the server sends back, not the one passed in.
                var result = (await http.Post<ChannelInstance>(Url + "//clonechannel", channel));
                return result.Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<IEnumerable<string>> GetExternalIds(int channelid)
        {
            // Uses the action_getexternalids segment set in InitQueryUrl; errors throw like the
            // other reads.
            var result = await http.Get<IEnumerable<string>>(string.Format("{0}//{1}/{2}", Url, action_getexternalids, channelid));
            if (!result.HasError)
            {
                return result.Value;
            }
            throw new Exception(result.Error);

        }

        public Task<PaginationResponse<ChannelMessage>> QueryMessage(int pageSize, int pageIndex, ChannelMessageFilter filter)
        {
            // pageSize and pageIndex go into the path, so pageSize 20 and pageIndex 3 give
            // querymessage/20/3; the filter travels in the body through the base PostInternal.
            return PostInternal<PaginationResponse<ChannelMessage>, ChannelMessageFilter>(string.Format("{0}//{1}/{2}/{3}", Url, action_querymessage, pageSize, pageIndex), filter);
        }

        public async Task<bool> Resend(int channelId, ChannelMessage message)
        {
            try
            {

                // The channel id goes in the path and the message in the body.
                return (await http.Post<bool>(string.Format("{0}//resend/{1}", Url, channelId), message)).Value;
            }
            catch (Exception e)
            {
                throw;
            }

        }

        public async Task<bool> UpdateScript(int channelId, ChannelInstance instance)
        {
            try
            {
                return (await http.Post<bool>(string.Format("{0}//{1}/{2}", Url, action_update_script, channelId), instance)).Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<bool> IsDuplicatedMessage(int channelId, string externalId)
        {
            try
            {
                // channelId and externalId are both placed in the path without encoding, and the
                // body is null.
                return (await http.Post<bool>(string.Format("{0}//{1}/{2}/{3}", Url, action_check_duplicated, channelId, externalId), null)).Value;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<bool> UpdateChannel(ChannelInstance channel)
        {
            try
            {
                // Posts the whole instance to the action_update route, with no id in the path.
                return (await http.Post<bool>(Url + "//" + action_update, channel)).Value;
            }

            catch (Exception e)
            {
                throw;
            }

        }

        public async Task<bool> UpdateChannelEnableDetailLog(int id, bool enableDetailedLog)
        {
            try
            {
                // Same pattern as UpdateChannelSupportpatientsearch: the bool goes into the path
                // as True or False, and any exception becomes false.
                var result = await http.Post<bool>(string.Format("{0}//updatechannelenableDetailedLog/{1}/{2}", Url, id, enableDetailedLog), null);
                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> CleanLog(int id)
        {
            try
            {
                // Posts with an empty body, so the channel id in the path is all the server
                // receives.
                var result = await http.Post<bool>(string.Format("{0}//cleanlog/{1}", Url, id), null);
                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> CheckMessageRetention(int id)
        {
            try
            {
                // Also posts with a null body and turns any exception into false.
                var result = await http.Post<bool>(string.Format("{0}//checkmessageretiention/{1}", Url, id), null);
                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
