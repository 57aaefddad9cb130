/*
 * Client proxy for patient records. InitQueryUrl maps the shared CRUD action fields to patient
 * endpoints, and the extra methods build URLs from the base Url and call either the inherited
 * PostInternal/GetInternal helpers or the lc client directly. Only DeleteById turns an error
 * response into an exception. The others return whatever the helper or client gives back, and
 * every catch block here only rethrows.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace Telvevan.FibroViewLite.Client
{
	public class PatientServiceProxy : DataServiceProxy<Patient>, IPatientClientService
	{
		private string action_querypatientswithpagination;

        private string action_deletepatientbyid;

        public PatientServiceProxy(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
		{

		}

        public override void InitQueryUrl()
		{
			action_create = "createpatient";
			action_delete = "deletepatient";
			action_query = "patientquery";
			action_update = "updatepatient";
			action_queryall = "allpatients";
			action_querybyid = "patientbyid";
			action_querybyids = "patientbyids";
			action_querypatientswithpagination = "querypatientswithpagination";
            action_deletepatientbyid = "deletepatientbyid";
        }

        /// <summary>
        /// Posts the patient together with an accompanying string to the update endpoint set in
        /// InitQueryUrl, and returns the server's boolean.
        /// </summary>
        public async Task<bool> Update(Tuple<Patient, string> tuple)
		{
            return await PostInternal<bool, Tuple<Patient, string>>(Url+"//" + action_update, tuple);
		}

		public async Task<IEnumerable<Patient>> GetByCode(string code)
		{
			// The code passes through HttpUtility.HtmlEncode before it becomes the last path
			// segment, so characters such as & are turned into HTML entities.
			return await GetInternal(Url+"//patientbycode/"+HttpUtility.HtmlEncode(code));
		}

        /// <summary>
        /// Size and index become path segments. For example, 10 and 0 give
        /// {Url}//querypatientswithpagination/10/0, with the filter as the body.
        /// </summary>
        public async Task<PaginationResponse<Patient>> QueryPatientsWithPagination(int pageSize, int pageIndex, PatientFilter filter)
		{
            return await PostInternal<PaginationResponse<Patient>, PatientFilter>(string.Format("{0}//{1}/{2}/{3}", Url, action_querypatientswithpagination, pageSize, pageIndex), filter);
		}

        public async Task<Patient> UpdatePatientQuery(Tuple<Patient, string> tuple)
        {
             return await PostInternal<Patient, Tuple<Patient, string>>(Url + "//updatePatientQuery", tuple);
        }

        /// <summary>
        /// The numeric id is formatted into the path, so 42 gives {Url}//deletepatientbyid/42. An
        /// error response becomes an Exception carrying the server's error text.
        /// </summary>
        public async Task<bool> DeleteById(int id)
        {
            try
            {
                Response<bool> response = await lc.Get<bool>(string.Format("{0}//{1}/{2}", Url, action_deletepatientbyid, id), null);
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


        public async Task<bool> CheckPatient(Patient patient)
        {
            try
            {
                // Posts the whole patient and returns the server's boolean verdict.
                return await PostInternal<bool, Patient>(Url + "/checkpatient", patient);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<PatientExam> GetPatientExamCount(string code)
        {
            try
            {
                var response = await lc.Get<PatientExam>(Url + "/getpatientexamcount/" + code, null);
                // Yields null when the client returns no response object; otherwise it yields the
                // PatientExam value.
                return response?.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
