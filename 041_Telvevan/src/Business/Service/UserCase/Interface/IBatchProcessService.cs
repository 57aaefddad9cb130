/*
 * Declares batch processing lookups. It returns exams in a filtered range as BatchProcessDataView
 * rows, and the rows for one worklist uid wrapped with a bool and a string. GetInexistentExamUid
 * takes a set of exam uids and returns strings.
 */
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using Telvevan.Core.Data;
using Telvevan.Core;
using System.Threading.Tasks;

namespace Telvevan.Business.Service.UserCase.Interface
{
    public interface IBatchProcessService
    {
        Task<IEnumerable<BatchProcessDataView>> GetBatchProcessExamByRangeAsync(BatchProcessFilter filter);
        Task<KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>> GetByWorklistID(string worklistUid);
        Task<IEnumerable<string>> GetInexistentExamUid(IEnumerable<string> examUids);
    }
}
