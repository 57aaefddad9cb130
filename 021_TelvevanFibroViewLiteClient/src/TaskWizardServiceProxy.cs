/*
 * Sends task-wizard requests for TaskEditInfo records through the web client, building each URL
 * from the base class's Url plus a route segment. The segments start null and are filled only by
 * InitQueryUrl, so it must run before any call. Each call returns the unwrapped Value of the
 * client's response. Add, start, stop and get-by-id log exceptions to the console and rethrow
 * them, while update and get-all catch them and return a false result carrying the exception text.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Client
{
    public class TaskWizardServiceProxy : DataServiceProxy<TaskEditInfo>, ITaskWizardServiceProxy
    {
        /// <summary>
        /// Hides a base member of the same name; the constructor stores here the same client it
        /// passes to the base constructor.
        /// </summary>
        private new readonly IWebClient _http;
        private readonly IServiceManager _serviceManager;
        /// <summary>
        /// Route segments appended to Url. A null segment interpolates as empty, so a call made
        /// before InitQueryUrl targets "{Url}/".
        /// </summary>
        private string action_Add;
        private string action_startTask;
        private string action_getTaskById;
        private string action_getAll;
        private string action_stopTask;
        private string UpdateDicItem;


        public TaskWizardServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            _http = http;
            _serviceManager = serviceManager;
        }

       

                
        public async Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> AddTaskWizTask(TaskEditInfo taskEditInfo)
        {
            try
            {

                // After logging, the bare throw below rethrows with the original stack trace. A
                // null response wrapper also ends up there, because reading Value throws.
                var result = await _http.Post<KeyValue<bool, KeyValue<string, TaskEditInfo>>>($"{Url}/{action_Add}", taskEditInfo);
                return result.Value;
            }
            catch(Exception e)
            {
                System.Console.WriteLine(e);
                throw;
            }
        }

        public async Task<KeyValue<bool,string>> StarTask(int taskInfoID)
        {
            try
            {

                // The task id itself is sent as the POST body.
                var result = await _http.Post<KeyValue<bool, string>>($"{Url}/{action_startTask}", taskInfoID);
                return result.Value;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                throw;
            }
        }

        public async Task FSScorePublishExecuteOnce(string examUid,string recordId)
        {

        }

        /// <summary>
        /// Uses action_stopTask, which InitQueryUrl sets to "StopTask".
        /// </summary>
        public async Task<KeyValue<bool,string>> StopTask(int taskInfoID)
        {
            try
            {

                var result = await _http.Post<KeyValue<bool, string>>($"{Url}/{action_stopTask}", taskInfoID);
                return result.Value;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                throw;
            }
        }

        public async Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> GetTaskByID(int taskId)
        {
            try
            {
                // This lookup is a GET with the id as a path segment: id 7 requests
                // "{Url}/GetTaskByID/7".
                var result = await _http.Get<KeyValue<bool, KeyValue<string, TaskEditInfo>>>($"{Url}/{action_getTaskById}/{taskId}");
                return result.Value;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                throw;
            }
        }

      
        /// <summary>
        /// Sets the route names used by every call in this proxy, including UpdateDicItem, which
        /// UpdateTaskWizar uses.
        /// </summary>
        public override void InitQueryUrl()
        {
            action_Add = "AddTaskWizTask";
            action_startTask = "StarTask";
            action_stopTask = "StopTask";
            action_getTaskById = "GetTaskByID";
            action_getAll = "GetAllTask";
            UpdateDicItem = "UpdateTask";


        }

        public async Task<KeyValue<bool, string>> UpdateTaskWizar(TaskEditInfo task)
        {

            try
            {
                // Despite its name, the UpdateDicItem field holds "UpdateTask" once InitQueryUrl
                // has run.
                var result = await _http.Post<KeyValue<bool, string>>($"{Url}/{UpdateDicItem}", task);
                return result.Value;
            }
            catch (Exception e)
            {
                // Exceptions don't reach the caller here: Key is false and the exception text is
                // the Value, so callers must check Key.
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = $"{e}"
                };
            }
        }

        public async Task<KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>> GetAllTaskWizar()
        {

            try
            {
                // Listing is a POST with a null body.
                var result = await _http.Post<KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>>($"{Url}/{action_getAll}",null);
                return result.Value;
            }
            catch (Exception e)
            {
                // On failure the outer Key is false, the inner Key holds the exception text, and
                // the task list is null.
                return new KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>> 
                {
                    Key = false,
                    Value = new KeyValue<string, IEnumerable<TaskEditInfo>> 
                    {Key= $"{e}", Value = null } };
            }
        }
    }
}
