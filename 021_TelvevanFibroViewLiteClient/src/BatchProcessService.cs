/*
 * Fetches batch-processing exam views from the service, either for a filter or for one worklist
 * ID. Neither method lets an exception escape. A failure on the range query gives null, and a
 * failure on the worklist query gives a result whose flag is false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public class BatchProcessService : DataServiceProxy, IBatchProcessServiceProxy
    {
        private readonly IWebClient _http;
        private readonly IServiceManager _serviceManager;

        public BatchProcessService(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            _http = http;
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// Get TB_BatchProcessExam by ExamUid
        /// </summary>
        /// <param name="filter">List of ExamUid</param>
        /// <returns></returns>
        public async Task<IEnumerable<BatchProcessDataView>> GetBatchProcessExamByRangeAsync(BatchProcessFilter filter)
        {
            // A null response and any thrown exception both come back as null. Callers must
            // therefore treat null as a failure, not as an empty list.
            try
            {
                return (await _http
                    .Post<IEnumerable<BatchProcessDataView>>(Url + "/GetBatchProcessExamByRangeAsync", filter))?.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 根据工单ID查询批量处理的检查
        /// </summary>
        /// <param name="worklistUid"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>> GetByWorklistID(string worklistUid)
        {
            try
            {
                // The worklist ID is appended to the path as it stands. The outer Key reports
                // success, and the inner pair holds a message and the exam views.
                return (await _http
                            .Get<KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>>(Url + "/GetByWorklistID/" + worklistUid))?.Value;
            }
            catch (Exception)
            {
                // Failure result: Key is false, the inner Key carries a fixed failure message, and
                // the inner Value is null. A caller that checks only the outer flag never sees the
                // exception.
                return new KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>
                {
                    Key = false,
                    Value = new KeyValue<string, IEnumerable<BatchProcessDataView>>
                    {
                        Key = "获取失败",
                        Value = null
                    }
                };
            }
        }

    }
}
