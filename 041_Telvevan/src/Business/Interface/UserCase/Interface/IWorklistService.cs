/*
 * Extends IDataService<Worklist> with worklist scheduling. It covers date range queries, bulk
 * create-or-update, appointment, arrival and cancel actions that take the acting UserInfo, HIS
 * queries, paging, exam counting and institution lookup by worklist uid.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IWorklistService : IDataService<Worklist>
    {
        /// <summary>
        /// Both dates are nullable and the int array filters by status. The fuzzy search, devices,
        /// label and institution id filters are optional and default to null.
        /// </summary>
        Task<IEnumerable<Worklist>> GetByRange(DateTime? from, DateTime? to, int[] workListStatusArray, string fuzzySearch = null, string devices=null,string label=null,int? institutionId =default);

        Task<IEnumerable<Worklist>> GetByRangeTimeBegin(DateTime? from, DateTime? to, int[] workListStatusArray);

        /// <summary>
        /// Patients and worklists each get their own UpdateType, so the two can be updated under
        /// different rules in one call.
        /// </summary>
        Task<bool> CreateOrUpdate(IEnumerable<Worklist> worklists, UpdateType patientUpdateType, UpdateType worklistUpdateType);

        Task<bool> MakeAppointment(string id, DateTimeOffset dateTime, string targetDevice,UserInfo userInfo);

        /// <summary>
        /// Only the id and user are required. Time and target device default to null and active to
        /// false.
        /// </summary>
        Task<bool> PatientArrived(string id, UserInfo userInfo, DateTimeOffset? dateTime=default, bool active=false,string targetDevice=null);

        Task<bool> Cancel(string uid, UserInfo userInfo);

        Task<bool> RecheckVerify(string uid);

        Task<IEnumerable<Worklist>> QueryHIS(string patientuid, string targetDevices);
        Task<IEnumerable<Worklist>> QueryHISNew(string patientuid, string targetDevices);

        Task<bool> DeleteModel(ExtendMessageData<Worklist> model);
        Task<PaginationResponse<Worklist>> GetWorkListPage(WorklistFilter worklistFilter);
        Task<bool> GetExamCount(string worklistuid);
        Task<string> GetInstitutionIdByWorklistUid(string worklistUid);

    }
}
