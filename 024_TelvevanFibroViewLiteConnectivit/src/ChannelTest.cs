/*
 * Runs one test message through a connectivity channel and returns the response together with the
 * logs the logger holds for that channel. The constructor captures the channel, message, logger
 * and content type and gives each test a new GUID Id. RunOnce does the work, Start launches it
 * through the task factory, and GetLogs reads the same channel's logs again later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Connectivity
{
    internal class ChannelTest
    {
        private string _msg;
        private IChannel _channel;
        private ICloggerRepo _logger;
        private ContentTypes _contentType;
        internal ChannelTest(IChannel channel, string msg, ICloggerRepo logger , ContentTypes contentType = ContentTypes.Normal)
        {
            this._logger = logger;
            this._msg = msg;
            this._channel = channel;
            this._contentType = contentType;
            this.Id = Guid.NewGuid().ToString();
        }

        public string Id { get; private set; }

        public async Task Start()
        {
            await Task.Factory.StartNew<Task<TestResult>>(RunOnce);
        }

        public async Task<TestResult> RunOnce()
        {
            try
            {
                // The message is sent with an empty MessageData, and any exception raised here
                // becomes a result instead of being rethrown.
                var response =  await _channel.Execute(_msg , new MessageData() , this._contentType , this._logger , true);
                return new TestResult { Data = response, Logs = await this._logger.GetAllLogs(this._channel.ID) };
            }
            catch(Exception e)
            {
                // On failure Data stays unset and Logs holds a single entry with the exception
                // text, using channel ID 0 when the channel is null.
                var testResult = new TestResult()
                {
                    Logs = new[] { new ChannelLog() { ChannelId = _channel?.ID ?? 0, Message = e.ToString(), StartTime = DateTime.Now } }
                };
                return testResult;
            }
        }

        public async Task<IEnumerable<ChannelLog>> GetLogs()
        {
            return await _logger.GetAllLogs(this._channel.ID);
        }
    }
}
