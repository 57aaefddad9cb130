using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// Clinical Reseach proxy.
    /// </summary>
    public class ClinicalResearchServiceProxy : DataServiceProxy<Core.Data.ClinicalStudy>, IClinicalResearchService
    {
        /// <summary>
        /// Request Uri to query clinical study info by unique code
        /// </summary>
        private string action_querybycode;
        /// <summary>
        /// Request Uri to add exam to subject
        /// </summary>
        private string action_addexam;
        /// <summary>
        /// Request Uri to add subject to clinical studies
        /// </summary>
        private string action_addsubject;

        /// <summary>
        /// Constructor for Study service
        /// </summary>
        /// <param name="http"></param>
        /// <param name="serviceManager"></param>
        public ClinicalResearchServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
        }

        /// <summary>
        /// Init request url of service
        /// </summary>
        public override void InitQueryUrl()
        {
            // These action names are appended to the service base URL and must match the route
            // templates registered in ClinicalResearchModule.RegisterServerSide, or requests will
            // not reach a controller.
            action_create = "createstudy";
            action_delete = "deletestudy";
            action_query = "studyquery";
            action_queryall = "allstudies";
            action_querybyid = "study";
            action_update = "updatestudy";
            action_querybycode = "studybycode";
            // Posted as examtosubject/{subjectid}/{examuid}, so the exam UID travels as a path
            // segment rather than in the body.
            action_addexam = "examtosubject";
            action_addsubject = "createsubject";
        }

        /// <summary>
        /// Add exam to clinical study subject
        /// </summary>
        /// <param name="subjectid"></param>
        /// <param name="examuid"></param>
        /// <returns></returns>
        public async Task<bool> AddExam(int subjectid, string examuid)
        {
            try
            {
                // Both ids are placed in the URL and the body is null; the server route binds them
                // from the path.
                var response = await http.Post<bool>($"{Url}{action_addexam}/{subjectid}/{examuid}", null);
                // A service error is turned into an exception, so callers never see a false result
                // for a failed request, only for a request the server answered with false.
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

        /// <summary>
        /// Add subject to clinical studty
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        public async Task<Core.Data.Subject> AddSubject(Core.Data.Subject subject)
        {
            try
            {
                // The subject goes in the body; the returned subject carries the ID assigned by
                // the server, which callers need before adding exams.
                var response = await http.Post<Core.Data.Subject>($"{Url}{action_addsubject}", subject);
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

        /// <summary>
        /// Get Clinical study subject by study ID
        /// </summary>
        /// <param name="studyid"></param>
        /// <param name="withDetails"></param>
        /// <returns></returns>
        public async Task<System.Collections.Generic.IEnumerable<Core.Data.Subject>> GetSubjects(int studyid, bool withDetails)
        {
            try
            {
                // This path is written inline instead of through an action field and must stay in
                // step with the subjectbystudy/{studyId} route; details is sent as the query
                // string True or False.
                var response = await http.Get<System.Collections.Generic.IEnumerable<Core.Data.Subject>>($@"{Url}subjectbystudy/{studyid}?details={withDetails}");
                if (response.HasError)
                {
                    // Same rule as AddExam: a reported error becomes an exception rather than an
                    // empty list.
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Task<bool> Remove(int id)
        {
            throw new NotImplementedException();
        }

        public Task<bool> RemoveSubject(int studyid, int subjectid)
        {
            throw new NotImplementedException();
        }

        public Task<Core.Data.Subject> UpdateSubject(Core.Data.Subject subject)
        {
            throw new NotImplementedException();
        }
    }
}
