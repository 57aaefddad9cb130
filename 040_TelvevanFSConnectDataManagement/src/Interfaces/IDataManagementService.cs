/*
 * Declares the asynchronous queries of the data-management service. Time-range and fixed-period
 * queries return DataManagementview records, and GetNewData looks up one record by exam UID. Other
 * members return percentage and statistics summaries, or report statistics filtered by institution
 * and device serial number. Every member returns a Task.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.FSConnect.DataManagement.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.DataManagement.Interfaces
{
    public interface IDataManagementService
    {

        Task<IEnumerable<DataManagementview>> QueryByTime(DateTime startdatetime,DateTime enddateTime,int userID,  Dictionary<string, IEnumerable<object>> SearchValueDictionary);

        Task<IEnumerable<DataManagementview>> QueryLastMonth();

        Task<IEnumerable<DataManagementview>> QueryThisMonth();

        Task<IEnumerable<DataManagementview>> QueryThisYear();

        Task<Dictionary<string, object>> GetIndicationPercentage();

        Task<CAPModel> GetCAPStatisticsValue();

        Task<EModel> GetEStatisticsValue();

        Task<Dictionary<string, object>> GetDeptPercentage();
        Task<DataManagementview> GetNewData(string ExamUid);

        /// <summary>
        /// Unlike QueryByTime, the search dictionary is optional and defaults to null, and the
        /// result is a List.
        /// </summary>
        Task<List<DataManagementview>> QueryByKanbanInfo(DateTime startdatetime, DateTime enddateTime, int userID, Dictionary<string, IEnumerable<object>> SearchValueDictionary = null);

        Task<IEnumerable<ReportStatisticsModel>> QueryReportStatistics(DateTime startdatetime, DateTime enddateTime, string institutionId, string deviceSerialNumber);

        Task<IEnumerable<ReportStatisticsModel>> QueryPassReportStatistics(DateTime startdatetime, DateTime enddateTime, string institutionId, string deviceSerialNumber);
        /// <summary>
        /// Takes SQL text directly and returns each row as a dictionary with string keys and string
        /// values.
        /// </summary>
        Task<IEnumerable<Dictionary<string, string>>> QueryDataStatistics(string sql);
    }
}
