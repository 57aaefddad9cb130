/*
 * Exposes task wizard operations over Web API. Each action hands its input to an
 * ITaskWizardService resolved from the service container and wraps the service's result in an HTTP
 * response. Add, update, start, stop and fetch calls pass straight through to the service.
 * Exceptions are turned into an error response by the base class's Error helper instead of
 * escaping the action.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Interface;
using Telvevan.FibroViewLite.Connectivity.Quartz;
using Quartz;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Connectivity.ApiController
{
    public class TaskWizardJobController : ApiControllerBase
    {
        private readonly ITaskWizardService _taskWizardService;
        public TaskWizardJobController(Core.IServiceContainer container)
            : base(container)
        {
            // Keeps a logger the base class may already have set, and resolves one from the
            // container only when it is still null.
            _log = _log ?? container.Resolve<Core.ILogger>();
            _taskWizardService = container.Resolve<ITaskWizardService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> AddTaskWizTask(TaskEditInfo taskEditInfo)
        {
            try
            {
                var result = await _taskWizardService.AddTaskWizTask(taskEditInfo);
                return Ok(result);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return Error(e);
            }
        }

        /// <summary>
        /// With [FromBody] the request body is the bare integer, so clients post e.g. 42 rather
        /// than a JSON object holding the id.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> StarTask([FromBody]int taskInfoID)
        {
            try
            {
                var result = await _taskWizardService.StartTask(taskInfoID);
                return Ok(result);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> StopTask([FromBody]int taskInfoID)
        {
            try
            {
                var result = await _taskWizardService.StopTask(taskInfoID);
                return Ok(result);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return Error(e);
            }
        }

        /// <summary>
        /// This is a GET action, so taskId is bound from the query string rather than the body.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetTaskByID(int taskId)
        {
            try
            {
                var result = await _taskWizardService.GetTaskByID(taskId);
                return Ok(result);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetAllTask()
        {
            try
            {
                // The result is returned through Json rather than Ok, so the list is written as
                // JSON whatever the client's Accept header asks for.
                var result = await _taskWizardService.GetAllTaskWizar();
                return Json(result);
            }
            catch (Exception e)
            {
                // Unlike the add, start, stop and get actions, this action and UpdateTask return
                // the error without writing it to the log.
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdateTask(TaskEditInfo task)
        {
            try
            {
                var result = await _taskWizardService.UpdateTaskWizar(task);
                return Json(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
