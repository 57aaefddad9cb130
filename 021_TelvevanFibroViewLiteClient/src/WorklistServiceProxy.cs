/*
 * Client proxy for worklists. InitQueryUrl fills both the shared CRUD action fields and this
 * class's own api/worklist paths, and most methods join Url with one of those paths, add ids or
 * options to the path or query string, and post through PostInternal. Range queries convert their
 * bounds to UTC before wrapping them in a WorklistFilter. Appointment, arrival and cancel calls
 * send the acting UserInfo as the body, with the worklist id URL-encoded into the path.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Client
{
	public class WorklistServiceProxy : DataServiceProxy<Worklist>, IWorklistService
	{
		/// <summary>
		/// query service URL
		/// </summary>
		private string action_getrange;

		private string action_getrange_timebegin;

		private string action_createorupdate;

		private string action_appointment;

		private string action_patientarrived;

		private string action_cancel;

		private string action_recheckverify;

        private string action_query_his;

        private string action_query_his_new;
        private string action_getexamcount;

        public WorklistServiceProxy(IWebClient http, IServiceManager serviceManager)
			: base(http, serviceManager)
		{
		}

        public async Task<bool> Cancel(string id, UserInfo userInfo)
        {
            // The id is URL-encoded into the path and the user info becomes the POST body.
            string url = Url + "//" + action_cancel + "/" + HttpUtility.UrlEncode(id);
            return await PostInternal<bool, object>(url, userInfo);
        }

        public async Task<bool> CreateOrUpdate(IEnumerable<Worklist> worklists, UpdateType patientUpdateType, UpdateType worklistUpdateType)
		{
			// Both update types are written into the query string through their enum ToString,
			// normally the member name, and the worklists form the body.
			string url = string.Format("{0}//{1}?PatientUpdateType={2}&WorklistUpdateType={3}", Url, action_createorupdate, patientUpdateType, worklistUpdateType);
            return await PostInternal<bool, IEnumerable<Worklist>>(url, worklists);
        }

		/// <summary>
		/// Each supplied bound is converted to UTC and an absent one stays null. For example, a
		/// local 08:00 on a UTC+8 machine is sent as 00:00 UTC. The remaining arguments pass into
		/// the filter unchanged.
		/// </summary>
		public async Task<IEnumerable<Worklist>> GetByRange(DateTime? from, DateTime? to, int[] workListStatusArray, string fuzzySearch, string devices = null, string label = null)
        {
			var url = Url + "//" + action_getrange;
			return await PostInternal<IEnumerable<Worklist>, WorklistFilter>(url, new WorklistFilter
			{ 
				TimeRange = new TimeRange 
				{
					From = from.HasValue ? from.Value.ToUniversalTime() : default(DateTime?),
					To = to.HasValue ? to?.ToUniversalTime() : default(DateTime?)
				},
				WorkListStatusArray = workListStatusArray,
				FuzzySearch = fuzzySearch,
				Devices = devices,
                Label = label
            });
		}

        /// <summary>
        /// Uses a fixed path rather than an action field, and posts the caller's filter as it is to
        /// get back one page.
        /// </summary>
        public async Task<PaginationResponse<Worklist>>  GetWorkListPage(WorklistFilter worklistFilter)
        {
            var url = Url + "//api/worklist/getWorkListPage";
            return await PostInternal<PaginationResponse<Worklist>, WorklistFilter>(url, worklistFilter);

        }
        /// <summary>
        /// Applies the same UTC conversion as GetByRange but sets only the time range and statuses;
        /// the other filter fields keep their defaults.
        /// </summary>
        public async Task<IEnumerable<Worklist>> GetByRangeTimeBegin(DateTime? from, DateTime? to, int[] workListStatusArray)
        {
            var url = Url + "//" + action_getrange_timebegin;
            return await PostInternal<IEnumerable<Worklist>, WorklistFilter>(url, new WorklistFilter
            {
                TimeRange = new TimeRange
                {
                    From = from.HasValue ? from.Value.ToUniversalTime() : default(DateTime?),
                    To = to.HasValue ? to?.ToUniversalTime() : default(DateTime?)
                },
                WorkListStatusArray = workListStatusArray,
            });
        }

        /// <summary>
        /// Paths are relative. Callers prefix them with Url and "//", except RecheckVerify and
        /// GetExamCount, which use a single slash.
        /// </summary>
        public override void InitQueryUrl()
		{
			action_query = "api/worklist/query";
			action_query_his = "api/worklist/queryhis";
			action_query_his_new = "api/worklist/queryhisnew";
			action_create = "api/worklist/add";
			action_delete = "api/worklist/delete";
			action_update = "api/worklist/update";
			action_queryall = "api/worklist/getall";
			action_querybyid = "api/worklist/getbyid";
			action_getrange = "api/worklist/getrange";
			action_getrange_timebegin = "api/worklist/getrangetimebegin";
			action_createorupdate = "api/worklist/addorupdate";
			action_appointment = "api/worklist/appointment";
			action_patientarrived = "api/worklist/patientarrived";
			action_cancel = "api/worklist/cancel";
			action_recheckverify = "api/worklist/recheckverify";
			action_getexamcount = "api/worklist/getexamcount";
		}

		public async Task<bool> MakeAppointment(string id, DateTimeOffset dateTime, string targetDevice, UserInfo userInfo)
		{
			// The time is formatted with the invariant culture and then URL-encoded, so the query
			// value does not depend on the client's locale. The target device is appended as
			// given.
			var url = Url + "//" + action_appointment + "/" + HttpUtility.UrlEncode(id) + "?dateTime=" + HttpUtility.UrlEncode(dateTime.ToString(CultureInfo.InvariantCulture)) + "&target=" + targetDevice;
			return await PostInternal<bool, object>(url, userInfo);
		}

		public async Task<bool> PatientArrived(string id, UserInfo userInfo, DateTimeOffset? dateTime = null, bool active = false, string targetDevice = null)
		{
			// With no time given, the current UTC time is sent. The active flag appears as True or
			// False through bool.ToString.
			var url = $"{Url}//{action_patientarrived}/{HttpUtility.UrlEncode(id)}?active={active}&dateTime={HttpUtility.UrlEncode((dateTime ?? DateTimeOffset.UtcNow).ToString(CultureInfo.InvariantCulture))}&targetDevice={targetDevice}";
            return await PostInternal<bool, object>(url, userInfo);
		}

		public async Task<IEnumerable<Worklist>> QueryHIS(string patientuid, string targetDevices)
		{
			// Sends no body. The patient id and target devices are carried only in the query
			// string, appended as given.
			var url = Url + "//" + action_query_his + "?id=" + patientuid + "&targetDevices=" + targetDevices;
			return await PostInternal<IEnumerable<Worklist>, object>(url, null);
		}
        public async Task<IEnumerable<Worklist>> QueryHISNew(string patientuid,string inPatientID,string workListID,string cardID, string targetDevices,string other)
		{
			// All six identifiers go into the query string in a fixed order with no body. A null
			// argument concatenates as empty, leaving its parameter blank.
			var url = Url + "//" + action_query_his_new + "?patientuid=" + patientuid + "&inPatientID=" + inPatientID+ "&workListID=" + workListID + "&cardID=" + cardID + "&targetDevices=" + targetDevices + "&other=" + other;
			return await PostInternal<IEnumerable<Worklist>, object>(url, null);
		}

		public async Task<bool> RecheckVerify(string uid)
		{
			// Posts with no body, so only the encoded uid in the path identifies the worklist.
			var url = Url + "/" + action_recheckverify + "/" + HttpUtility.UrlEncode(uid);
			return await PostInternal<bool, object>(url, null);
		}
		
		public async Task<bool> GetExamCount(string worklistuid)
		{
			// Uses GET rather than PostInternal and returns the boolean value from the response.
			var url = $"{Url}/{action_getexamcount}/{HttpUtility.UrlEncode(worklistuid)}";
			var response = await lc.Get<bool>(url);
			return response.Value ? response.Value : false;
		}
	}
}
