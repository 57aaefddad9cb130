/*
 * Client-side proxy for the send-message HTTP API. Query sends a GET to the endpoint's query
 * route, and Insert sends the record in a POST to its insert route; each returns the Value of the
 * web client's response. The endpoint is read from the service manager on every call.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace Telvevan.FibroViewLite.SendMessage.Interfaces
{
    public interface ISendMessageService
    {
        Task<IEnumerable<SendMessages>> Query();
        Task<int> Insert(SendMessages sendMessages);
    }
    public class SendMessageService : ISendMessageService
    {
        private readonly IWebClient http;

        private readonly IServiceManager serviceManager;

        public SendMessageService(IWebClient http, IServiceManager serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }

        /// <summary>
        /// Null when serviceManager is null; interpolation then turns the request paths into
        /// "/query" and "/insert".
        /// </summary>
        protected string Url => serviceManager?.GetServiceEndpoint();

        public async Task<IEnumerable<SendMessages>> Query()
        {
            try
            {
                return (await http.Get<IEnumerable<SendMessages>>($"{Url}/query")).Value;
            }
            catch (Exception)
            {
                // Rethrows unchanged, keeping the stack trace, so callers see the web client's own
                // exception.
                throw;
            }
        }

        public async Task<int> Insert(SendMessages sendMessages)
        {
            try
            {
                // The value is the ID that the server's Insert action returns.
                return (await http.Post<int>($"{Url}/insert", sendMessages)).Value;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
