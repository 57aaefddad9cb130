/*
 * Asks the server to restart its service over HTTP. RebootService posts with no body to the
 * LogDownload RebootService route under the endpoint that IServiceManager reports, and turns an
 * error answer into an exception.
 */
using Garvoza.FSConnect.LogManagementModule.Interface;
using System;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;

namespace Garvoza.FSConnect.LogManagementModule
{
    /// <summary>
    /// Client side of ILogManagementService: the server's LogDownloadController routes.
    /// </summary>
    public class LogManagementService : ILogManagementService
    {
        private readonly IWebClient _http;
        private readonly IServiceManager _serviceManager;

        public LogManagementService(IWebClient http, IServiceManager serviceManager)
        {
            _http = http;
            _serviceManager = serviceManager;
        }

        public async Task RebootService()
        {
            // The bool in the answer is never read; only HasError decides whether the call fails.
            var response = await _http.Post<bool>(_serviceManager.GetServiceEndpoint() + "/api/LogDownload/RebootService", null);
            if (response.HasError)
            {
                throw new Exception(response.Error);
            }
        }
    }
}
