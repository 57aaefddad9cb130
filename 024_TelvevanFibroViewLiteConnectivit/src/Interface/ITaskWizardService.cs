/*
 * Async task wizard service: add, list, read, update, start and stop tasks by integer id, plus
 * Init and a one-off score publish for an exam uid and record id. Most results pair a bool with a
 * string, and the add, read and list results nest the task data beside that string.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Interface
{
	/// <summary>
	/// Task wizard (automated score publish to key record) tasks management
	/// </summary>
	public interface ITaskWizardService
	{
		Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> AddTaskWizTask(TaskEditInfo taskEditInfo);

		Task<KeyValue<bool, string>> StartTask(int taskInfoID);

		Task<KeyValue<bool,KeyValue<string, TaskEditInfo>> > GetTaskByID(int id);

		Task<KeyValue<bool, string>> UpdateTaskWizar(TaskEditInfo task);

		Task<KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>> GetAllTaskWizar();

		Task<KeyValue<bool, string>> StopTask(int taskInfoID);

		Task FSScorePublishExecuteOnce(string examUid, string recordId, FsConnectCommand command);

		Task Init();
	}
}
