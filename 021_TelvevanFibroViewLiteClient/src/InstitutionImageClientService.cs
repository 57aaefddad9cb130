/*
 * Works with the institution-image routes of the service endpoint through the web client directly,
 * without a proxy base class. Every call is a POST, lookups included, with ids placed in the path
 * and null bodies for reads. Failure handling differs per method. Edit maps an error response to
 * false, the two object lookups map it to null and the two image-string calls to an empty string.
 * Add returns the response's Value as it is.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public class InstitutionImageClientService : IInstitutionImageClientService
    {
        private readonly IWebClient http;
        private readonly IServiceManager serviceManager;

        /// <summary>
        /// Read from the service manager on every access, so a changed endpoint takes effect on the
        /// next call. With a null serviceManager it yields null, and routes become the bare path,
        /// such as "/addInstitutionImage".
        /// </summary>
        protected string Url
        {
            get
            {
                return this.serviceManager?.GetServiceEndpoint();
            }
        }

        public InstitutionImageClientService(IWebClient http, IServiceManager serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }

        /// <summary>
        /// Posts the image as the body and returns the nested pair exactly as the server sends it.
        /// </summary>
        public async Task<KeyValue<KeyValue<string, bool>, int>> Add(InstitutionImage institutionImage)
        {
            try
            {
                var response = await this.http.Post<KeyValue<KeyValue<string, bool>, int>>(this.Url + "/addInstitutionImage", institutionImage);
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// An error response returns false, the same value as a server answer of false. Transport
        /// exceptions still propagate because the catch rethrows them unchanged.
        /// </summary>
        public async Task<bool> Edit(InstitutionImage institutionImage)
        {
            try
            {
                Response<bool> response = await this.http.Post<bool>(this.Url + "/editInstitutionImage", institutionImage);
                if (response.HasError)
                    return false;

                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts with no body, so id 5 gives Url/getInstitutionImageById/5. An error response
        /// returns null.
        /// </summary>
        public async Task<InstitutionImage> GetByIdAsync(int id)
        {
            try
            {
                var response = await this.http.Post<InstitutionImage>(string.Format("{0}/getInstitutionImageById/{1}", this.Url, id), null);
                if (response.HasError)
                    return null;
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// String-keyed variant of the lookup. The id is appended without encoding, and an error
        /// response again returns null.
        /// </summary>
        public async Task<InstitutionImage> GetByInstitutionImageId(string id)
        {
            try
            {
                var response = await this.http.Post<InstitutionImage>(this.Url + "/getByInstitutionImageId/" + id, null);
                if (response.HasError)
                {
                    return null;
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Returns String.Empty on an error response, so an empty result covers both a failure and
        /// an empty image string.
        /// </summary>
        public async Task<string> GetImageStrById(int id)
        {
            try
            {
                var response = await this.http.Post<string>(string.Format("{0}/getImageStrById/{1}", this.Url, id), null);
                if (response.HasError)
                    return String.Empty;
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as GetImageStrById but keyed by an institution id string, which is appended without
        /// encoding.
        /// </summary>
        public async Task<string> GetImageStrByInstitutionId(string id)
        {
            try
            {
                var response = await this.http.Post<string>(this.Url + "/getImageStrByInstitutionId/" + id, null);
                if (response.HasError)
                {
                    return String.Empty;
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
