/*
 * Maps exam, report and upload operations onto HTTP routes under the service endpoint Url. Each
 * method builds a route from Url plus either one of the action fields or a literal path. It then
 * goes either through the base PostInternal, GetInternal and QueryInternal helpers or straight to
 * the web client, whose Response it unwraps. Most direct calls turn HasError into an Exception
 * carrying the server's error text, while GetReportsUS returns null instead. InitQueryUrl supplies
 * the inherited route names, and the paging methods write device and paging values into the
 * caller's filter before posting it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Net.Http;
using Telvevan.Core.Data;
using System.IO;
using System.Web;
using Telvevan.Core;
using Telvevan.Core.Pagination;

namespace Telvevan.FibroViewLite.Client
{
    public class ExamServiceProxy : DataServiceProxy<Exam>, IExamService
    {
        /// <summary>
        /// Route segments for the exam-specific calls, each appended to Url. Five follow a "//"
        /// joiner, while the two scroller queries and the not-published count follow a single "/".
        /// </summary>
        private string action_fussyquery = "fussyquery";
        private string action_uploadexamfile = "uploadexamfile";
        private string action_uploadfibxchunk = "uploadfibxchunk";
        private string action_searchexam = "searchexam";
        private string action_canpublishreport = "canpublishreport";
        private string action_queryexamwithscollervalue = "examquerywithscollervalue";
        private string action_queryexamwithscollervalueV2 = "examquerywithscollervalueV2";
        private string action_getnotpublishedcount = "examgetnotpublishedcount";

        public ExamServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
        }

        /// <summary>
        /// Assigns the inherited route names used by the base class's generic operations and by
        /// Update and Create here. Changing a value redirects every call that reads it.
        /// </summary>
        public override void InitQueryUrl()
        {
            action_deletemodel = "deleteexammodel";
            action_create = "createexam";
            action_delete = "deleteexam";
            action_query = "examquery";
            action_queryall = "allexams";
            action_querybyid = "exambyid";
            action_querybyids = "exambyids";
            action_update = "updateexam";
        }

        /// <summary>
        /// Posts the exam and its companion string as a Tuple body to the action_update route and
        /// returns the boolean produced by PostInternal.
        /// </summary>
        public async Task<bool> Update(Tuple<Exam, String> tuple)
        {
            return await PostInternal<bool, Tuple<Exam, String>>(this.Url + "//" + action_update, tuple);
        }

        /// <summary>
        /// Same body shape as Update, but posted to action_create, and the created Exam comes back
        /// as the result.
        /// </summary>
        public async Task<Exam> Create(Tuple<Exam, String> tuple)
        {
            return await PostInternal<Exam, Tuple<Exam, String>>(this.Url + "//" + action_create, tuple);
        }

        /// <summary>
        /// The code passes through HtmlEncode before entering the path, so a code such as "A&amp;B"
        /// is sent as "A&amp;amp;B". The list is produced by the base GetInternal.
        /// </summary>
        public async Task<IEnumerable<Exam>> GetByPatientCode(String code)
        {
            return await GetInternal(this.Url
                + "//exambypatientcode/" + HttpUtility.HtmlEncode(code));
        }

        /// <summary>
        /// The integer id is formatted into the path, so id 42 gives Url//exambypatient/42.
        /// </summary>
        public async Task<IEnumerable<Exam>> GetByPatient(Int32 id)
        {
            return await GetInternal(string.Format("{0}//exambypatient/{1}", this.Url, id));
        }

        /// <summary>
        /// Same path shape as GetByPatient, but aimed at the examlastbypatient route.
        /// </summary>
        public async Task<IEnumerable<Exam>> GetLastByPatientInfo(Int32 id)
        {
            return await GetInternal(string.Format("{0}//examlastbypatient/{1}", this.Url, id));
        }

        /// <summary>
        /// Both ids become path segments (assign/{examid}/{patientid}) and the user tuple goes in
        /// the body. An int patientid such as 7 comes out of HtmlEncode unchanged as "7".
        /// </summary>
        public async Task<Boolean> AssignToPatient(String examid, Int32 patientid, Tuple<UserInfo, String> tuple)
        {
            return await PostInternal<bool, Tuple<UserInfo, string>>(this.Url + "//assign/" + HttpUtility.HtmlEncode(examid) + "/" + HttpUtility.HtmlEncode(patientid), tuple);
        }

        /// <summary>
        /// Uses the fixed updatecomment route rather than an action field, so InitQueryUrl has no
        /// effect on it.
        /// </summary>
        public async Task<Boolean> UpdateComment(Tuple<Exam, String> tuple)
        {
            return await PostInternal<bool, Tuple<Exam, string>>(this.Url + "//updatecomment", tuple);
        }

        /// <summary>
        /// Calls the web client directly so the element type can be ExamBasic. The id is appended
        /// without encoding. An error response becomes an Exception with the server's text, and the
        /// catch rethrows it, or any transport exception, unchanged.
        /// </summary>
        public async Task<IEnumerable<ExamBasic>> GetHistoricalExamsByPatient(String id)
        {
            try
            {
                var result = await this.http.Get<IEnumerable<ExamBasic>>(this.Url + "//historicalexamsbypatient/" + id, null);

                if (result.HasError)
                    throw new Exception(result.Error);

                return result.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Both terms are URL-encoded as query values, so name "a b" and code "x&amp;y" give
        /// ?name=a+b&amp;code=x%26y. A null term encodes to null and is sent as an empty value.
        /// </summary>
        public async Task<IEnumerable<Exam>> FussyQuery(string name, string code)
        {
            var result = await this.http.Get<IEnumerable<Exam>>(this.Url + "//" + action_fussyquery + "?name=" + HttpUtility.UrlEncode(name) + "&code=" + HttpUtility.UrlEncode(code), null);

            if (result.HasError)
                throw new Exception(result.Error);

            return result.Value;
        }

        /// <summary>
        /// Posts the report wrapper to api/report/publish and returns the server's key/value pair.
        /// An error response is raised as an Exception.
        /// </summary>
        public async Task<KeyValue<string, string>> PublishReport(ExtendMessageData<Report> userMessageData)
        {
            string str = this.Url + "//api/report/publish";
            Response<KeyValue<string, string>> cs = await http.Post<ExtendMessageData<Report>, KeyValue<string, string>>(str ?? "", userMessageData);
            if (cs.HasError)
            {
                throw new Exception(cs.Error);
            }
            return cs.Value;
        }

        /// <summary>
        /// Recall takes an exam wrapper rather than a report, and the key of the returned pair is a
        /// boolean.
        /// </summary>
        public async Task<KeyValue<bool, string>> RecallReport(ExtendMessageData<Exam> userMessageData)
        {
            string str = this.Url + "//api/report/recall";
            Response<KeyValue<bool, string>> cs = await this.http.Post<ExtendMessageData<Exam>, KeyValue<bool, string>>(str, userMessageData);
            if (cs.HasError)
            {
                throw new Exception(cs.Error);
            }
            return cs.Value;
        }



        /// <summary>
        /// Only the file name, not its directory, goes into the route: a path ending in "a b.fibx"
        /// is sent to uploadexamfile/a+b.fibx. The full path is still handed to UploadFile.
        /// </summary>
        public async Task<object> UploadExamFile(string filePath)
        {
            try
            {
                var name = Path.GetFileName(filePath);
                var response = await http.UploadFile<object>(this.Url + "//" + action_uploadexamfile + "/" + HttpUtility.UrlEncode(name), filePath);

                if (response.HasError)
                    throw new Exception(response.Error);
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Sends one chunk per call and keeps no state between calls, so the caller decides the
        /// order in which chunks go out.
        /// </summary>
        public async Task<UploadResult> UploadFibxChunk(FibxChunck chunk)
        {
            try
            {
                string str = Url + "//" + action_uploadfibxchunk;
                return await PostInternal<UploadResult, FibxChunck>(str, chunk);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the whole filter as the request body to the searchexam route and returns the
        /// matching exams.
        /// </summary>
        public async Task<IEnumerable<Exam>> Search(ExamFilter examFilter)
        {
            return await this.PostInternal<IEnumerable<Exam>, ExamFilter>(this.Url + "//" + action_searchexam, examFilter);
        }


        /// <summary>
        /// The predicate goes to the base QueryInternal, and the flag and devices become query
        /// values. For example, withDetails false and devices "d1" give
        /// examquery?details=False&amp;devices=d1, while a null devices leaves "devices=" empty.
        /// Devices is not encoded.
        /// </summary>
        public virtual async Task<IEnumerable<Exam>> QueryByDevices(Expression<Func<Exam, bool>> query, bool withDetails = false, string devices = null)
        {
            return await this.QueryInternal(String.Format("{0}//{1}?details={2}&devices={3}", this.Url, action_query, withDetails, devices), query);
        }

        public async Task<bool> CanPublishReport(Tuple<Exam, String> tuple)
        {
            var result = await this.http.Post<bool>(this.Url + "//" + action_canpublishreport, tuple);
            return result.Value;
        }

        /// <summary>
        /// Paging and the details flag ride in the query string while the filter is the body. For
        /// example, pageSize 20 and pageIndex 0 give
        /// ?pageSize=20&amp;pageIndex=0&amp;details=False.
        /// </summary>
        public async Task<IEnumerable<Exam>> QueryExamWithScollerValue(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null)
        {
            string url = String.Format("{0}/{1}?pageSize={2}&pageIndex={3}&details={4}",
                this.Url, action_queryexamwithscollervalue, pageSize, pageIndex, withDetails);
            // This writes into the caller's filter object, so a null devices argument clears any
            // Devices the caller had set, and the change outlives the call.
            filter.Devices = devices;
            return await this.PostInternal<IEnumerable<Exam>, ExamFilter>(url, filter);
        }

        public async Task<IEnumerable<Exam>> GetExamByPage(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null)
        {
            // Paging values travel inside the filter body; withDetails is not sent.
            string url = this.Url + "/examquerygetExamByPage";
            // All three assignments change the caller's filter object, which keeps these values
            // after the call returns.
            filter.Devices = devices;
            filter.PageIndex = pageIndex;
            filter.PageSize = pageSize;
            return await this.PostInternal<IEnumerable<Exam>, ExamFilter>(url, filter);
        }

        /// <summary>
        /// Same query string and filter mutation as QueryExamWithScollerValue, but sent to the V2
        /// route and returning a PaginationResponse instead of a bare list.
        /// </summary>
        public async Task<PaginationResponse<Exam>> QueryExamWithScollerValueV2(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null)
        {
            string url = String.Format("{0}/{1}?pageSize={2}&pageIndex={3}&details={4}",
                this.Url, action_queryexamwithscollervalueV2, pageSize, pageIndex, withDetails);
            filter.Devices = devices;
            return await this.PostInternal<PaginationResponse<Exam>, ExamFilter>(url, filter);
        }

        /// <summary>
        /// Like GetExamByPage but sent to the V2 route. The result pairs an int with the page's
        /// exams in a KeyValue.
        /// </summary>
        public async Task<KeyValue<int, IEnumerable<Exam>>> GetExamByPageV2(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null)
        {
            string url = this.Url + "/examquerygetExamByPageV2";
            filter.Devices = devices;
            filter.PageIndex = pageIndex;
            filter.PageSize = pageSize;
            return await this.PostInternal<KeyValue<int, IEnumerable<Exam>>, ExamFilter>(url, filter);
        }

        /// <summary>
        /// Unlike Update, this returns an Exam from the server rather than a boolean.
        /// </summary>
        public async Task<Exam> UpdateQuery(Tuple<Exam, String> tuple)
        {
            return await PostInternal<Exam, Tuple<Exam, String>>(this.Url + "//updatequery", tuple);
        }

        /// <summary>
        /// Posts the change description to boxexamnotification. An error response throws; otherwise
        /// the server's boolean is returned.
        /// </summary>
        public async Task<bool> BoxExamNotification(ExamChange examChange)
        {
            Response<bool> response = await http.Post<bool>(this.Url + "/boxexamnotification", examChange);

            if (response.HasError)
                throw new Exception(response.Error);

            return response.Value;
        }

        public async Task<IEnumerable<Exam>> LoadDeletedData()
        {
            // A slash separates the endpoint from the route, as in the other routes here.
            Response<IEnumerable<Exam>> response = await http.Get<IEnumerable<Exam>>(this.Url + "/loaddeleteddata");

            if (response.HasError)
                throw new Exception(response.Error);

            return response.Value;
        }

        /// <summary>
        /// The exam uid is appended to the path without encoding, and the POST carries no body.
        /// </summary>
        public async Task<bool> RevokeDeleteState(string examUid)
        {
            Response<bool> response = await http.Post<bool>(this.Url + "/revokedeletestate/" + examUid, null);

            if (response.HasError)
                throw new Exception(response.Error);

            // Returns the server's boolean value when there is no error.
            return response.Value;
        }

        /// <summary>
        /// Same flow as PublishReport, but for score reports, posted to api/report/publishScore.
        /// </summary>
        public async Task<KeyValue<string, string>> PublishScoreReport(ExtendMessageData<ReportScore> userMessageData)
        {
            string str = this.Url + "//api/report/publishScore";
            Response<KeyValue<string, string>> cs = await http.Post<ExtendMessageData<ReportScore>, KeyValue<string, string>>(str ?? "", userMessageData);
            if (cs.HasError)
            {
                throw new Exception(cs.Error);
            }
            return cs.Value;
        }

        /// <summary>
        /// Posts a report collection and receives a plain boolean rather than a key/value pair.
        /// </summary>
        public async Task<bool> PublishFSScoreReport(ExtendMessageData<ReportCollection> userMessageData)
        {
            string str = this.Url + "//api/report/publishFSScore";
            Response<bool> cs = await http.Post<ExtendMessageData<ReportCollection>, bool>(str ?? "", userMessageData);
            if (cs.HasError)
            {
                throw new Exception(cs.Error);
            }
            return cs.Value;
        }

        public async Task<KeyValue<string, string>> RecallScoreReport(ExtendMessageData<ReportScore> userMessageData)
        {
            string str = this.Url + "//api/report/recallScore";
            Response<KeyValue<string, string>> cs = await this.http.Post<ExtendMessageData<ReportScore>, KeyValue<string, string>>(str ?? "", userMessageData);
            if (cs.HasError)
            {
                throw new Exception(cs.Error);
            }
            return cs.Value;
        }

        /// <summary>
        /// The filter is posted as the body, and both ints of the returned pair come straight from
        /// the server.
        /// </summary>
        public async Task<KeyValue<int, int>> GetNotPublishedCount(ExamFilter filter)
        {
            string str = this.Url + "/" + action_getnotpublishedcount;
            Response<KeyValue<int, int>> cs = await http.Post<ExamFilter, KeyValue<int, int>>(str ?? "", filter);
            if (cs.HasError)
            {
                throw new Exception(cs.Error);
            }
            return cs.Value;
        }

        /// <summary>
        /// Only examId carries a value; the other query parameters are sent empty. For example,
        /// examId E1 gives
        /// api/report?reportId=&amp;examId=E1&amp;patientId=&amp;patientCode=&amp;dsPatientUid=,
        /// with examId not encoded.
        /// </summary>
        public async Task<IEnumerable<Report>> GetReports(string examId)
        {
            string reportId = string.Empty;
            string recordId = string.Empty;
            string ppePatientId = string.Empty;
            string patientCode = string.Empty;
            string patientUid = string.Empty;
            string str = this.Url + "/api/report?reportId=" + reportId + "&examId=" + examId + "&patientId=" + ppePatientId + "&patientCode=" + patientCode + "&dsPatientUid=" + patientUid;
            Response<IEnumerable<Report>> result = await http.Get<IEnumerable<Report>>(str, null);
            if (result.HasError)
            {
                throw new Exception(result.Error);
            }
            return result.Value;
        }

        /// <summary>
        /// Unlike the calls around it, an error response yields null rather than an exception, so
        /// callers must handle a null list. The sourcePath is appended without encoding.
        /// </summary>
        public async Task<List<object>> GetReportsUS(string sourcePath)
        {
            var url = this.Url + "/api/reportUs?sourcePath=" + sourcePath;
            var result = await http.Get<List<object>>(url, null);
            if (result.HasError)
                return null;
            return result.Value;
        }


        /// <summary>
        /// A null recordId formats as an empty string, so examId E1 gives ?examId=E1&amp;recordId=,
        /// while recordId 3 gives recordId=3.
        /// </summary>
        public async Task<IEnumerable<ReportScore>> GetReportScores(string examId, int? recordId = null)
        {
            var url = string.Format("{0}/api/report/GetReportScores?examId={1}&recordId={2}",
                this.Url, examId, recordId);

            var result = await http.Get<IEnumerable<ReportScore>>(url, null);

            if (result.HasError)
                throw new Exception(result.Error);

            return result.Value;

        }

        /// <summary>
        /// Same query shape and null handling as GetReportScores, but it returns a single
        /// ReportCollection.
        /// </summary>
        public async Task<ReportCollection> GetReportUnion(string examId, int? recordId = null)
        {
            var url = string.Format("{0}/api/report/GetReportUnion?examId={1}&recordId={2}",
                this.Url, examId, recordId);

            var result = await http.Get<ReportCollection>(url, null);

            if (result.HasError)
                throw new Exception(result.Error);
            return result.Value;
        }
    }
}
