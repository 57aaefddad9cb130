/*
 * Sends a connect command to the service's inbound endpoint. It returns the boolean the service
 * replies with, or throws when the reply carries an error.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Client
{
    public class CommandServiceProxy : DataServiceProxy, ICommandService
    {
        public CommandServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
        }

        /// <summary>
        /// Sends the command to the service's inbound endpoint.
        /// </summary>
        public async Task<bool> Send(FsConnectCommand command)
        {

            try
            {
                var response = await lc.Post<bool>(Url+ "//httpinbound", command);

                // An error reply becomes an Exception holding the server's error text. The catch
                // below rethrows it unchanged.
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }

                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
