/*
 * Wraps a remote data management endpoint: each method builds a URL from the service manager's
 * endpoint plus a path, sends an HTTP POST through the injected web client and hands back the
 * deserialized response value. The time-range queries send a search dictionary whose values are
 * first turned into strings. The kanban query instead receives GZip-compressed bytes and unpacks
 * the JSON itself. The report and statistics queries post an Exam object or a raw string and turn
 * an errored response into null. Every catch block only rethrows, so web client exceptions reach
 * the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.DataManagement.Common;
using Common = Telvevan.FSConnect.DataManagement.Common;

namespace Telvevan.FSConnect.DataManagement.Interfaces
{
	public class DataManagementService : IDataManagementService
	{
		protected IWebClient _http;

		readonly IServiceManager _serviceManager;

		/// <summary>
		/// Re-evaluated on every request, so each call asks the service manager afresh; with no
		/// service manager the null interpolates as empty text and the URL starts at the path.
		/// </summary>
		protected string Url => this._serviceManager?.GetServiceEndpoint();

		public DataManagementService(IWebClient http, IServiceManager serviceManager)
		{
			this._serviceManager = serviceManager;
			this._http = http;
		}



		public async Task<IEnumerable<DataManagementview>> QueryByTime(DateTime startdatetime, DateTime enddateTime, int userID, Dictionary<string, IEnumerable<object>> SearchValueDictionary)
		{
			try
			{
				// Both dates go into path segments in the form yyyy-MM-dd HH:mm:ss. Each search
				// value is converted with ToString, so { "Dept": [3, "A"] } is posted as { "Dept":
				// ["3", "A"] }. Null elements stay null, and a null dictionary sends a null body.
				return (await this._http.Post<IEnumerable<DataManagementview>>(
						string.Format($"{Url}//queryByTime/{startdatetime:yyyy-MM-dd HH:mm:ss}/{enddateTime:yyyy-MM-dd HH:mm:ss}/{userID}"),
						SearchValueDictionary?.ToDictionary(p => p.Key, p => p.Value?.Select(v => v?.ToString()))))
					.Value;


			}
			catch (Exception)
			{
				throw;
			}
		}


		/// <summary>
		/// 看板数据
		/// </summary>
		/// <param name="startdatetime"></param>
		/// <param name="enddateTime"></param>
		/// <param name="userID"></param>
		/// <param name="SearchValueDictionary"></param>
		/// <returns></returns>
		public async Task<List<DataManagementview>> QueryByKanbanInfo(DateTime startdatetime, DateTime enddateTime, int userID, Dictionary<string, IEnumerable<object>> SearchValueDictionary)
		{
			try
			{

				// The response is read as raw bytes rather than as typed objects, because the
				// payload arrives compressed.
				var x = await this._http.Post<byte[]>($"{Url}//queryByKanbanInfo/{startdatetime:yyyy-MM-dd HH:mm:ss}/{enddateTime:yyyy-MM-dd HH:mm:ss}/{userID}", SearchValueDictionary?.ToDictionary(p => p.Key, p => p.Value?.Select(v => v?.ToString())));
				List<DataManagementview> result = new List<DataManagementview>();
				// A null payload leaves the empty list in place, so callers get an empty list
				// rather than null.
				if (x.Value != null)
				{
					// The bytes are GZip-decompressed to a string first, and only then parsed as a
					// JSON list.
					var fet = GZip.DecompressString(x.Value);
					result = JsonHelper.DeserializeObject<List<DataManagementview>>(fet);

				}
				return result;
			}
			catch (Exception)
			{
				throw;
			}
		}
		public async Task<IEnumerable<DataManagementview>> QueryLastMonth()
		{
			try
			{

				// There is no HasError check here; whatever Value the client supplies is returned.
				return (await this._http.Post<IEnumerable<DataManagementview>>($"{Url}//querylastmonth", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}
		public async Task<IEnumerable<DataManagementview>> QueryThisMonth()
		{
			try
			{

				return (await this._http.Post<IEnumerable<DataManagementview>>($"{Url}//QueryThisMonth", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}
		public async Task<IEnumerable<DataManagementview>> QueryThisYear()
		{
			try
			{

				return (await this._http.Post<IEnumerable<DataManagementview>>($"{Url}//QueryThisYear", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}

		public async Task<Dictionary<string, object>> GetIndicationPercentage()
		{
			try
			{

				return (await this._http.Post<Dictionary<string,object>>($"{Url}//GetIndicationPercentage", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}

		public async Task<Common.CAPModel> GetCAPStatisticsValue()
		{
			try
			{

				return (await this._http.Post<Common.CAPModel>($"{Url}//GetCAPStatisticsValue", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}
		public async Task<Common.EModel> GetEStatisticsValue()
		{
			try
			{

				return (await this._http.Post<Common.EModel>($"{Url}//GetEStatisticsValue", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}

		public async Task<Dictionary<string, object>> GetDeptPercentage()
		{
			try
			{

				return (await this._http.Post<Dictionary<string,object>>($"{Url}//GetDeptPercentage", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}


		public async Task<DataManagementview> GetNewData(string ESUID)
		{
			try
			{

				// The ESUID is inserted into the path as is, without escaping.
				return (await this._http.Post<DataManagementview>($"{Url}//GetNewData/{ESUID}", null)).Value;


			}
			catch (Exception)
			{
				throw;
			}
		}

		public async Task<IEnumerable<ReportStatisticsModel>> QueryReportStatistics(DateTime startdatetime, DateTime enddateTime, string institutionId, string deviceSerialNumber)
		{
			try
			{
				// Exam only carries the filter: Date holds the range start, Timestamp the range
				// end, plus the institution and device serial.
				var exam = new Exam();
				exam.Date = startdatetime;
				exam.Timestamp = enddateTime;
				exam.InstitutionId = institutionId;
				exam.DeviceSerialNumber = deviceSerialNumber;
				var response = await this._http.Post<IEnumerable<ReportStatisticsModel>>($"{Url}/queryreportstatistics", exam);
				// An errored response yields null, not an empty sequence, so callers must check
				// for null.
				if (response.HasError) return null;

				return response.Value;

			}
			catch (Exception)
			{
				throw;
			}
		}
		public async Task<IEnumerable<ReportStatisticsModel>> QueryPassReportStatistics(DateTime startdatetime, DateTime enddateTime, string institutionId, string deviceSerialNumber)
		{
			try
			{
				var exam = new Exam();
				exam.Date = startdatetime;
				exam.Timestamp = enddateTime;
				exam.InstitutionId = institutionId;
				exam.DeviceSerialNumber = deviceSerialNumber;
				var response = await this._http.Post<IEnumerable<ReportStatisticsModel>>($"{Url}/querypassreportstatistics", exam);

				if (response.HasError) return null;

				return response.Value;

			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// The sql text is passed through unchanged as the request body. Shape of the result: a
		/// sequence of string-to-string dictionaries, or null when the response reports an error.
		/// </summary>
		public async Task<IEnumerable<Dictionary<string, string>>> QueryDataStatistics(string sql)
		{
			try
			{
				var response = await this._http.Post<string, IEnumerable<Dictionary<string, string>>>($"{Url}/querydatastatistics", sql);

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


	}
}
