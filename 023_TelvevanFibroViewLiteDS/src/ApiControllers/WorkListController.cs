/*
 * Exposes worklist operations over HTTP by handing each action to a WorkListService built in the
 * constructor, returning XML for the two restvelmetec routes and JSON for the others. WorkLists
 * first sends a patient search to each running channel that supports one, awaiting each in turn.
 * Only after that does it query the service for the matching worklists. Appointment,
 * PaitentArrived and Cancel update the service first, and only when that succeeds do they send an
 * FsConnectCommand through the channel message processor, answering true only if both steps
 * succeed. Every action catches its exceptions and turns them into an error result instead of
 * letting them escape.
 */
using Telvevan.Core.Pagination;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Validator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data.Sqlite;
using System.Net.Http;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    /// <summary>
    /// Every collaborator is resolved or created once in the constructor from the IServiceContainer
    /// and kept for the controller's lifetime.
    /// </summary>
    public class WorkListController : BaseController
    {
        /// <summary>
        /// Supplies the running channels that WorkLists pushes patient searches to.
        /// </summary>
        IConnectivityManager _connectivity;
        /// <summary>
        /// Created with new rather than resolved, so each controller instance holds its own
        /// WorkListService built from the same container.
        /// </summary>
        WorkListService workListServices;
        IConfiguration _configuration;
        /// <summary>
        /// Receives the FsConnectCommand messages sent after Appointment, PaitentArrived or Cancel
        /// succeed in the service.
        /// </summary>
        IChannelMessageProcessor _processor;

        public WorkListController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            workListServices = new WorkListService(serviceContainer);
            _connectivity = serviceContainer.Resolve<IConnectivityManager>();
            _configuration = serviceContainer.Resolve<IConfiguration>();
            _processor = serviceContainer.Resolve<IChannelMessageProcessor>();
        }

        /// <summary>
        /// Returns today's worklists for the calling Device, serialized as XML rather than JSON.
        /// </summary>
        [SigninCheck]
        [HttpGet, Route("restvelmetec/V1/worklistsday")]
        public IHttpActionResult WorklistDay()
        {
            try
            {
                _log.Info("Calling WorklistDay");
                TransfertModelWorklists items = workListServices.FindTransfertModelWorklistToday(this.Device);
                // The count falls back to 0 when either the result or its Items array is null, so
                // logging an empty answer cannot throw.
                _log.Info(string.Format("End Calling WorklistDay. Items count: {0}",items?.Items?.Length ?? 0));
                return Xml(items);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // Unlike most actions here, a failure becomes an InternalServerError response
                // rather than the base Error result.
                return InternalServerError(ex);
            }
        }

        [SigninCheck]
        [HttpPost, Route("restvelmetec/V1/worklists")]
        public async Task<IHttpActionResult> WorkLists([FromBody]WorklistRequest worklistRequest)
        {

            try
            {
                _log.Info(string.Format("Calling WorkLists. {0}", worklistRequest));
                // A null channel list is replaced by an empty sequence, so with no channels the
                // loop is skipped and the request goes straight to the service query.
                IEnumerable<IChannel> runningChannels = this._connectivity.GetRunningChannels() ?? Enumerable.Empty<IChannel>();
                foreach (var channel in runningChannels)
                {
                    // Each channel has its own try block, so a failing channel is logged and the
                    // remaining channels and the final query still run.
                    try
                    {
                        if (channel.SupportPatientSearch)
                        {
                            _log.Info(string.Format("Begin WorkLists : {0}", DateTime.Now));
                            // The filter is rebuilt for every channel from the same request; a
                            // null Filters list throws inside BuildPatientSearchFilter and is
                            // caught and logged by the per-channel handler.
                            MessageData message = BuildPatientSearchFilter(worklistRequest);
                            _log.Info(string.Format("End  BuildPatientSearchFilter : {0}", DateTime.Now));
                            string data = JsonConvert.SerializeObject(message.Value);
                            _log.Info(string.Format("Begin WorkLists Execute: {0}", DateTime.Now));
                            // Channels are awaited one after another, so the total time is the sum
                            // of all channel calls.
                            await channel.Execute(data, message, ContentTypes.json);
                            _log.Info(string.Format("End WorkLists Execute: {0}", DateTime.Now));
                        }
                    }
                    catch(Exception e)
                    {
                        _log.Error(e);
                    }

                }
                // Runs only after every channel search has finished, using the same request and
                // the caller's Device.
                var items = workListServices.FindTransfertModelWorklistsWithCriteria(worklistRequest, this.Device);
                _log.Info(string.Format("End Calling WorkLists. Items count: {0}", items?.Items?.Length ?? 0));
                return Xml(items);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return InternalServerError(ex);
            }

        }


        /// <summary>
        /// Reads the raw body as a string, turns it into a predicate over Worklist with the base
        /// GetExpression, and runs that predicate through the service; details is passed through
        /// unchanged.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Query(HttpRequestMessage request, bool details = false,bool queryHis=false)
        {
            try
            {
                _log.Info("Calling Worklist Query.");
                var data = await request.Content.ReadAsStringAsync();

                var condition = this.GetExpression<Worklist>(data);

                _log.Debug(string.Format("[{0}]", condition));

                // ToList materializes the results once so the count can be logged and the same
                // list serialized.
                List<Worklist> list = (await this.workListServices.Query(condition, details)).ToList();
                _log.Info(string.Format("End Calling Worklist Query. Items count: {0} ", list.Count));
                return Json(list);
            }
            catch (Exception exception)
            {
                // Failures go through the base Error result, and unlike the routed actions nothing
                // is logged here.
                return Error(exception);
            }
        }


        /// <summary>
        /// Passes id and targetDevices to the service unchanged and returns its answer as JSON.
        /// </summary>
        [HttpPost]

        public async Task<IHttpActionResult> QueryHIS(string id,string targetDevices)
        {
            try
            {
                _log.Info("Calling Worklist QueryHIS.");
                return Json(await this.workListServices.QueryHIS(id, targetDevices));
            }
            catch (Exception exception)
            {
                return Error(exception);
            }
        }
        /// <summary>
        /// All six identifiers are forwarded as they arrive, and none is checked here for null or
        /// empty.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> QueryHISNew(string patientuid, string inPatientID, string workListID, string cardID, string targetDevices, string other)
        {
            try
            {
                _log.Info("Calling Worklist QueryHISNew.");
                return Json(await this.workListServices.QueryHISNew(patientuid, inPatientID, workListID, cardID, targetDevices, other));
            }
            catch (Exception exception)
            {
                return Error(exception);
            }
        }
        /// <summary>
        /// Builds the payload sent to each channel: an anonymous object holding the request's begin
        /// and end dates, then one added entry per filter. Dots in field names become underscores,
        /// so a filter on Patient.Name with value X is added under the key Patient_Name with value
        /// X.
        /// </summary>
        private static MessageData BuildPatientSearchFilter(WorklistRequest worklistRequest)
        {
            MessageData data = new MessageData(new
            {
                FromDate = worklistRequest.BeginDate,
                ToDate = worklistRequest.EndDate
            });
            foreach (WorklistSearchCriteriaFilter filter in worklistRequest.Filters)
            {
                data.Add(filter.Field.Replace(".", "_"), filter.Value);
            }

            return data;
        }
        /// <summary>
        /// Matches on Uid equality and returns a list, which is empty when no worklist has that id;
        /// details defaults to true here, unlike Query and GetAll.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetById([FromUri]string id, bool details = true)
        {
            try
            {
                _log.Info("Calling Worklist Api GetById [" + id + "]");
                var worklist = (await this.workListServices.Query(w => w.Uid == id, details)).ToList();
                _log.Info("End Calling WorkLists GetById. Items count: " + worklist.Count + " ");
                return Json(worklist);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// A single add always passes UpdateType.Noraml for both update types.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Add([FromBody]Worklist worklist)
        {
            try
            {
                _log.Info(string.Format("Calling Worklist Api Add [{0}]", worklist));

                var result = await this.workListServices.Add(worklist,UpdateType.Noraml,UpdateType.Noraml);

                // Reading result.Uid means a null result from the service throws and is reported
                // through Error.
                _log.Info("End Calling WorkLists Api Add. " + result.Uid);
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }



        /// <summary>
        /// worklist.Uid is read for logging before the service call, so a missing body throws and
        /// is returned through Error.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody]Worklist worklist)
        {
            try
            {
                _log.Info("Calling Worklist Api Update [" + worklist.Uid + "]");

                var result = await this.workListServices.Update(worklist);

                _log.Info(string.Format("End Calling WorkLists Api Update. result:{0}", result));
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Both update types are bound from the query string and passed to the service in this
        /// order, patient type first and worklist type second.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> AddOrUpdate([FromBody]IEnumerable<Worklist> worklists, [FromUri]UpdateType patientUpdateType, [FromUri]UpdateType worklistUpdateType)
        {
            try
            {
                _log.Info("Calling Worklist Api AddOrUpdate");
                // A null body answers false at once without calling the service.
                if (worklists == null)
                {
                    return Json(false);
                }


                var result = await this.workListServices.AddOrUpdate(worklists, patientUpdateType, worklistUpdateType);
                _log.Info(string.Format("End Calling WorkLists Api AddOrUpdate. result:{0}", result));
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Returns whatever the service reports for the delete as JSON.
        /// </summary>
        [HttpDelete]
        public async Task<IHttpActionResult> Delete(string id)
        {
            try
            {
                _log.Info("Calling Worklist Api Delete [" + id + "]");
                var result = await this.workListServices.Delete(id);
                _log.Info(string.Format("End Calling WorkLists Api AddOrUpdate. result:{0}", result));
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAll(bool details = false)
        {
            try
            {
                _log.Info("Worklist Api GetAll");

                // Returns every worklist whose Status is anything other than Completed.
                var worklists = await this.workListServices.Query(w => w.Status != Telvevan.Core.Data.WorklistStatus.Completed, details);
                return Json(worklists);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }




        /// <summary>
        /// The whole filter goes to GetWorkList without any checks here.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> GetRange([FromBody]WorklistFilter filter)
        {
            try
            {
                _log.Info(string.Format("Worklist Api GetRange {0}", filter));

                var worklists = await this.workListServices.GetWorkList(filter);

                return Json(worklists);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        /// <summary>
        /// Get paged WorkList
        /// </summary>
        /// <returns>PaginationResponse of WorkList</returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetWorkListPage([FromBody]WorklistFilter filter)
        {
            try
            {
                _log.Info(string.Format("Worklist Api GetWorkListPage {0}", filter));
                // Paging is done by the service from the filter, and its response is serialized as
                // returned.
                var worklists = await this.workListServices.GetWorkListPage(filter);

                return Json(worklists);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetRangeTimeBegin([FromBody]WorklistFilter filter)
        {
            try
            {
                _log.Info(string.Format("Worklist Api GetRangeTimeBegin {0}", filter));

                // A null TimeRange throws on the next line and ends in the catch block.
                var timeRange = filter.TimeRange;

                // Both ends must be set; for example, a request with From but no To gets the error
                // message and the service is never called.
                if (timeRange.From == null || timeRange.To == null)
                {
                    return Error("Time range not valid!");
                }

                DateTime? _beginTime = filter.TimeRange.From ?? null;
                DateTime? _endTime = filter.TimeRange.To ?? null;

                // WorkListStatusArray is forwarded unchanged, and the result is materialized with
                // ToList before serialization.
                var worklistsCountByDay = await this.workListServices.GetByRangeTimeBegin(_beginTime, _endTime, filter.WorkListStatusArray);

                return Json(worklistsCountByDay.ToList());
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Runs in two steps: the service records the appointment, and only if it returns true is
        /// an Appointment command sent to the processor. The command is keyed by its type name and
        /// carries the caller's UserInfo. The answer is the processor's IsSuccess, or false when
        /// the processor returns null; when the service returns false the processor is never
        /// called.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Appointment(string id, [FromUri]DateTimeOffset dateTime, [FromUri]string target, [FromBody]UserInfo userInfo)
        {
            try
            {
                _log.Info("Worklist Api Appointment");
                var ret = await this.workListServices.Appointment(id, dateTime, target);

                if (ret)
                {
                    var cmd = new FsConnectCommand(new ExtendProperty() { User = userInfo })
                    { WorklistId = id, Type = CommandType.Appointment };

                    var result = await this._processor.Process(cmd.Type.ToString(), JsonHelper.SerializeObject(cmd));

                    ret = result?.IsSuccess ?? false;
                }


                return Json(ret);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Follows the same two-step flow as Appointment but sends an Arriving command; active and
        /// the optional targetDevice reach only the service call.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> PaitentArrived(string id, [FromUri]DateTimeOffset dateTime, [FromUri]bool active, [FromBody]UserInfo userInfo, [FromUri]string targetDevice = null)
        {
            try
            {
                _log.Info("Worklist Api Appointment");
                var ret = await this.workListServices.PatientArrived(id, dateTime, active, targetDevice);

                if (ret)
                {
                    var cmd = new FsConnectCommand(new ExtendProperty() { User = userInfo })
                    { WorklistId = id, Type = CommandType.Arriving };

                    var result = await this._processor.Process(cmd.Type.ToString(), JsonHelper.SerializeObject(cmd));

                    ret = result?.IsSuccess ?? false;
                }

                return Json(ret);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// Follows the same flow with a Cancel command, but userInfo also goes to the service
        /// itself; it has no binding attribute, so Web API's default rule for complex types,
        /// reading it from the body, applies.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Cancel(string id, UserInfo userInfo)
        {
            try
            {
                _log.Info("Worklist Api Appointment");
                var ret = await this.workListServices.Cancel(id, userInfo);

                if (ret)
                {
                    var cmd = new FsConnectCommand(new ExtendProperty() { User = userInfo })
                    { WorklistId = id, Type = CommandType.Cancel };

                    var result = await this._processor.Process(cmd.Type.ToString(), JsonHelper.SerializeObject(cmd));

                    ret = result?.IsSuccess ?? false;
                }

                
                return Json(ret);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// Makes a single service call with no follow-up command, unlike Appointment,
        /// PaitentArrived and Cancel.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> RecheckVerify(string id)
        {
            try
            {
                _log.Info("Worklist Api RecheckVerify");
                var ret = await this.workListServices.RecheckVerify(id);

                return Json(ret);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Returns the service's exam count for one worklist uid as JSON.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetExamCount(string worklistuid)
        {
            try
            {
                _log.Info("Worklist Api GetExamCount;worklistuid:" + worklistuid);

                var ret = await this.workListServices.GetExamCount(worklistuid);

                return Json(ret);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

    }
}
