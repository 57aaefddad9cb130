/*
 * Declares async add, start, stop, fetch, update and list operations for task wizard tasks, plus a
 * one-off FS score publish for an exam and record.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface ITaskWizardServiceProxy
    {

        Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> AddTaskWizTask(TaskEditInfo taskEditInfo);

        Task<KeyValue<bool, string>> StarTask(int taskInfoID);

        Task<KeyValue<bool, string>> StopTask(int taskInfoID);

        Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> GetTaskByID(int taskId);

        Task<KeyValue<bool, string>> UpdateTaskWizar(TaskEditInfo task);

        Task<KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>> GetAllTaskWizar();

        /// <summary>
        /// Returns a plain Task, so callers learn nothing beyond completion or fault.
        /// </summary>
        Task FSScorePublishExecuteOnce(string examUid, string recordId);

    }
}
