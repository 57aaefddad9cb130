/*
 * Declares asynchronous retrieval of batch-process exam views, either by a range filter or by
 * worklist uid, the latter wrapped in nested key-value pairs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public interface IBatchProcessServiceProxy
    {
        Task<IEnumerable<BatchProcessDataView>> GetBatchProcessExamByRangeAsync(BatchProcessFilter filter);
        Task<KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>> GetByWorklistID(string worklistUid);
    }
}
