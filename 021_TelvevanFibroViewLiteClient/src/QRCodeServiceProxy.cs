/*
 * Holds the web client and base URL used by this generic QR code client proxy. The constructor
 * only stores them.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.QRCode;
using Newtonsoft.Json;
using Serialize.Linq.Nodes;

namespace Telvevan.FibroViewLite.Client
{
    public partial class QRCodeServiceProxy<TMsg> : IQRCodeClientService<TMsg> where TMsg : class
    {
        private string _baseUrl;
        private IWebClient _httpService;

        public QRCodeServiceProxy(IWebClient httpService, string baseUrl)
        {
            _baseUrl = baseUrl;
            _httpService = httpService;
        }
    }
}
