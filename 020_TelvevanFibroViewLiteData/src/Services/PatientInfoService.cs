/*
 * Fetches patients from an external HTTP service through IWebClient. The base URL comes from the
 * UrlPatientInfo configuration key at construction and is re-read whenever the configuration
 * raises Saved, so later requests follow saved edits without recreating the service. A lookup
 * appends "/" and the id to that URL, throws when the response reports an error, and otherwise
 * returns the response value. GetAllPatients makes no request at all; it yields a fixed in-memory
 * list.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Data.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data.Services
{
    /// <summary>
    /// ### 患者信息服务
    /// * 从外部服务器获取患者信息
    /// </summary>
    public class PatientInfoService : IPatientInfoService
    {
        private IWebClient _http;
        /// <summary>
        /// Base address for lookups; Config_Saved replaces it, so later requests use the latest
        /// saved value.
        /// </summary>
        private string _url;
        private IConfiguration _config;

        /// <summary>
        /// ####初始化患者信息服务
        /// </summary>
        public PatientInfoService(IWebClient http, IConfiguration config)
        {
            _http = http;
            _config = config;

            _url = _config.GetStringValue("UrlPatientInfo");
            // This subscription keeps _url in step with the configuration each time it is saved.
            _config.Saved += Config_Saved;
        }

        private void Config_Saved(object sender, EventArgs e)
        {
            _url = _config.GetStringValue("UrlPatientInfo");
        }

        /// <summary>
        /// #### 根据ID获取患者
        /// </summary>
        public async Task<Core.Data.Patient> GetPatient(string code)
        {
            //convert string to int
            if (int.TryParse(code, out int id))
            {
                // Reached only when code parses as an int; non-numeric codes skip the request and
                // return null. The original string, not the parsed number, goes into the URL, so
                // "042" requests <url>/042.
                try
                {
                    var response = await _http.Get<Core.Data.Patient>(_url + "/" + code);
                    // An error response becomes an exception carrying the service's error text,
                    // and the catch below rethrows it unchanged.
                    if (response.HasError)
                    {
                        throw new Exception(response.Error);
                    }

                    return response.Value;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }

            return null;
        }

        public async Task<Core.Data.Patient> GetPatient(int id)
        {
            // Same request as the string overload but with no parse step. This overload is not
            // part of IPatientInfoService.
            var response = await _http.Get<Core.Data.Patient>(string.Format("{0}/{1}", this._url, id));
            if (response.HasError)
            {
                throw new Exception(response.Error);
            }

            return response.Value;
        }
        /// <summary>
        /// #### 获取所有患者
        /// </summary>
        public virtual IEnumerable<Core.Data.Patient> GetAllPatients(string institutionId)
        {
            // Because the method uses yield, nothing is built until the caller enumerates the
            // result, and institutionId is never read.
            var patientList = new List<Core.Data.Patient>()
            {
                new Core.Data.Patient()
                {
                    ID =  0,
                    FirstName = "三",
                    LastName = "张",
                    Gender = Gender.Female,
                    Contact = "13800000000",
                    DateOfBirth = DateTime.Today
                }
            };

            foreach (var patient in patientList)
            {
                yield return patient;
            }
        }
    }
}
