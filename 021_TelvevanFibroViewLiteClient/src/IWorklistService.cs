/*
 * Extends IDataService for Worklist with date-range queries, bulk create or update, appointment,
 * arrival, cancel and recheck steps, HIS lookups, deletion and paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;

namespace Telvevan.FibroViewLite.Client
{
    public interface IWorklistService : IDataService<Worklist>
    {
        /// <summary>
        /// Both range bounds are nullable DateTime values and statuses come as an int array;
        /// fuzzySearch, devices and label are optional and default to null.
        /// </summary>
        Task<IEnumerable<Worklist>> GetByRange(DateTime? from, DateTime? to, int[] workListStatusArray, string fuzzySearch = null, string devices= null, string label = null);

        Task<IEnumerable<Worklist>> GetByRangeTimeBegin(DateTime? from, DateTime? to, int[] workListStatusArray);


        Task<bool> CreateOrUpdate(IEnumerable<Worklist> worklists, UpdateType patientUpdateType, UpdateType worklistUpdateType);

        Task<bool> MakeAppointment(string id, DateTimeOffset dateTime, string targetDevice, UserInfo userInfo);

        /// <summary>
        /// dateTime defaults to null, active to false and targetDevice to null, so a caller can
        /// mark arrival with just the id and the user.
        /// </summary>
        Task<bool> PatientArrived(string id, UserInfo userInfo, DateTimeOffset? dateTime = null, bool active = false, string targetDevice = null);

        Task<bool> Cancel(string uid, UserInfo userInfo);

        Task<bool> RecheckVerify(string uid);

        Task<IEnumerable<Worklist>> QueryHIS(string patientuid, string targetDevices);

        Task<IEnumerable<Worklist>> QueryHISNew(string patientuid,string inPatientID, string workListID, string cardID, string targetDevices,  string other);

        Task<bool> DeleteModel(ExtendMessageData<Worklist> model);

        Task<PaginationResponse<Worklist>> GetWorkListPage(WorklistFilter worklistFilter);

        Task<bool> GetExamCount(string worklistuid);
    }
}
