/*
 * Receives a device's patient upload as XML, stores a copy of the raw body on disk and saves the
 * patient through ExamDataService. It then ties any open worklist entries for that patient to the
 * uploaded exam. For each matched entry the exam gains department, bed and patient codes from the
 * worklist, both records are updated, and a worklist operation command goes to the channel message
 * processor. Finally the exam is checked for report publishing. Department and operator names are
 * translated through dictionary items cached for an hour, and any exception is logged and answered
 * with HTTP 500.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.FibroViewLite.DS.Validator;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class ExamDataController : BaseController
    {
        /// <summary>
        /// Cache keys and dictionary IDs pair up: department lookups read dictionary 2 under the
        /// department key, and operator lookups read dictionary 4 under the user key.
        /// </summary>
        private const string CacheKeyDictionaryItem_DeptDicId = "CacheKeyDictionaryItem_DeptDicId";
        private const string CacheKeyDictionaryItem_UserDicId = "CacheKeyDictionaryItem_UserDicId";
        private const int DeptDicId = 2;
        private const int UserDicId = 4;
        private ExamDataService _examDataService;
        private WorkListService _worklistService;
        private Business.Service.Interface.IExamService _examSvc;
        private Business.Interface.UserCase.Interface.IDictionaryItemService _dictionaryItemService;
        private IServerWorkspace _workSpace;
        private Business.Interface.UserCase.Interface.IUserManagerService _userManager;
        private IChannelMessageProcessor _processor;

        public ExamDataController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            _examSvc = serviceContainer.Resolve<Business.Service.Interface.IExamService>();
            _userManager = serviceContainer.Resolve<Business.Interface.UserCase.Interface.IUserManagerService>();
           var notifSvc = serviceContainer.Resolve<INotificationService>();
            var cfg = serviceContainer.Resolve<IConfiguration>();
            _dictionaryItemService = serviceContainer.Resolve<Business.Interface.UserCase.Interface.IDictionaryItemService>();
            // The service is built here rather than resolved, and it shares the base controller's
            // log and dbContext with the resolved exam, configuration, notification and user
            // services.
            _examDataService = new ExamDataService(_log, dbContext, _examSvc, cfg, notifSvc, _userManager);
            _worklistService = serviceContainer.Resolve<WorkListService>();
            _workSpace = serviceContainer.Resolve<IServerWorkspace>();
            _processor=serviceContainer.Resolve<IChannelMessageProcessor>();
        }

        [HttpPost]
        [SigninCheck]
        public async Task<IHttpActionResult> PatientData()
        {
            try
            {

                // The raw XML is kept as a string because it is both deserialized and written
                // verbatim to disk.
                var requestXml = await Request.Content.ReadAsStringAsync().ConfigureAwait(false);
                var request = DeserializeFromXml<PatientUploadRequest>(requestXml);

                if (Device != null)
                {
                    if (!request.FibxUid.Contains(Device.SerialNumber))
                    {
                        request.FibxUid = request.FibxUid  ?? "";
                    }
                }

                if (request != null)
                {
                    SavePatientXml(request,requestXml,_workSpace).ConfigureAwait(false);
                }

                // The response's PatientId gates everything below: when it is null or -1, worklist
                // matching and publishing are skipped entirely.
                var response = await _examDataService.SavePatient(request, Device).ConfigureAwait(false);
              
                var dbTypeConfig = DatabaseConfigExtensions.GetDatabaseInfo();
                Telvevan.Core.Data.Exam examForPublish = null;
                if (response.PatientId !=null && response.PatientId.GetValueOrDefault() != -1)
                {
                    // Matches only active, undeleted worklist entries of this patient that have no
                    // exam yet, so an entry already linked by an earlier upload is not picked
                    // again.
                    var worklist = (await _worklistService.Query(w => w.PatientId == response.PatientId && w.ExamUid == null && w.Active == true && (w.IsDeleted == null || w.IsDeleted == false), false)).ToList();
                    if (worklist.Count > 0)
                    {
                        // One timestamp and one exam lookup are shared by all matched entries.
                        var now = DateTime.UtcNow;
                        var examByUid = await _examSvc.GetById(request.FibxUid).ConfigureAwait(false);
                        foreach (var w in worklist)
                        {
                            w.Ts = now;
                            w.Status = Telvevan.Core.Data.WorklistStatus.InProgress;
                            w.ExamUid = request.FibxUid;
                            //fill more info from exam 
                            if (examByUid != null)
                            {
                                w.OperatorName = examByUid.Operator;
                                // Operator names equal to either literal placeholder are not
                                // looked up, which leaves OperatorNo unchanged.
                                if (examByUid.Operator != "Operator" && examByUid.Operator != "操作员")
                                    w.OperatorNo = await TryGetExternalIDFromDisplayValue(examByUid.Operator);
                                // Worklist names take priority, and codes are translated only when
                                // the name is null.
                                examByUid.ApplyDept = w.ApplyDeptName ?? await TryDisplayValue(w.ApplyDeptCode);
                                examByUid.BedCode = w.BedNo;
                                examByUid.ExamDept = w.OpDeptName ?? await TryDisplayValue(w.OpDeptCode);
                                examByUid.InPatientCode = w.InPatientNo;
                                examByUid.OutPatientCode = w.OutPatientNo;
                                examByUid.WorklistUid = w.Uid;
                                // Indication is filled in one direction only: an empty exam value
                                // takes the worklist's, otherwise an empty worklist value takes
                                // the exam's; when both are set, neither changes.
                                if (string.IsNullOrEmpty(examByUid.Indication))
                                {
                                    examByUid.Indication = w.Indication;
                                }
                                else if (string.IsNullOrEmpty(w.Indication))
                                {
                                    w.Indication = examByUid.Indication;
                                }
                                // With several matched entries the exam is updated once per entry,
                                // and examForPublish ends up holding the last entry's data.
                                examForPublish = examByUid;
                                examForPublish.Worklist = w;
                                await _examSvc.UpdateQuery(Tuple.Create(examByUid, UserInfo.SessionID)).ConfigureAwait(false);
                            }
                            // Only for Postgres are the three worklist times passed through
                            // ToUniversalTime, which treats Unspecified values as local time and
                            // leaves values already in UTC unchanged.
                            if (dbTypeConfig.Key == DbType.Postgres)
                            {
                                w.TimeArrival = w.TimeArrival.HasValue ? w.TimeArrival.Value.ToUniversalTime() : w.TimeArrival;
                                w.TimeBegin = w.TimeBegin.HasValue ? w.TimeBegin.Value.ToUniversalTime() : w.TimeBegin;
                                w.TimeEnd = w.TimeEnd.HasValue ? w.TimeEnd.Value.ToUniversalTime() : w.TimeEnd;
                            }
                            // The worklist operation command is sent only when the update reports
                            // success.
                            if(  await _worklistService.Update(w).ConfigureAwait(false))
                            {
                                var cmd = new FsConnectCommand(new ExtendProperty()) { ExamUid=w.ExamUid,WorklistId = w.Uid,Type=CommandType.WorklistOperationMessage};
                                await _processor.Process(cmd.Type.ToString(), JsonHelper.SerializeObject(cmd)).ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        //if no worklist is found, we still need to fetch exam for publishing report
                        examForPublish = await _examSvc.GetById(request.FibxUid).ConfigureAwait(false);
                    }
                    // Runs for both branches; when no worklist matched, examForPublish is whatever
                    // GetById returned, possibly null.
                    await _examDataService.CanPublishReport(examForPublish).ConfigureAwait(false);
                }



                // Only the two upload flags are sent back, as XML.
                return this.Xml(new FibxUploadResponse
                {
                    IsUploadCompleted = response.IsUploadCompleted,
                    IsUploadSuccess = response.IsUploadSuccess
                });

            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }



        }


       

        /// <summary>
        /// Writes the raw request to paitentxml/&lt;FibxUid&gt;.xml under the workspace root and
        /// creates the folder if needed. The resolved path must start with the folder plus a
        /// separator, so a FibxUid like ..\x resolves outside the folder and is logged and skipped.
        /// Errors are only logged, so the upload goes on either way.
        /// </summary>
        async Task SavePatientXml(PatientUploadRequest patientUploadRequest, string requestXml, IServerWorkspace workSpace)
        {
            try
            {
                var filePath = workSpace.Root.CreateSubdirectory(@"paitentxml").FullName;
                var fullPath = Path.GetFullPath(Path.Combine(filePath, patientUploadRequest.FibxUid + ".xml"));
                var basePath = filePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Error("patient xml path is outside of the patient xml folder: " + patientUploadRequest.FibxUid);
                    return;
                }
                System.IO.File.WriteAllText(fullPath, requestXml);


            }
            catch (Exception ex)
            {
                _log.Error("error occured when saving patient xml", ex);
            }
        }

        //Read operator from external lookup
        private async Task<string> TryGetExternalIDFromDisplayValue(string displayValue)
        {
            // Looks up an operator's display name in dictionary 4 and returns its ExternalID; it
            // returns null on empty input, on no match or on any exception.
            try
            {
                if (string.IsNullOrEmpty(displayValue))
                {
                    return null;
                }

                IEnumerable<DictionaryItem> dicItems = null;
                if (FSCache.Contains(CacheKeyDictionaryItem_UserDicId))
                {
                    dicItems = FSCache.Get<IEnumerable<DictionaryItem>>(CacheKeyDictionaryItem_UserDicId);
                }

                // An empty cached list counts as a miss and triggers a reload, and GetOrAdd stores
                // the newly queried list for one hour.
                if (dicItems == null || dicItems.Count() == 0)
                {
                    dicItems = await _dictionaryItemService.Query(d => d.DictionaryID == UserDicId);

                    FSCache.GetOrAdd(CacheKeyDictionaryItem_UserDicId, () => dicItems, TimeSpan.FromHours(1));
                }
               var dicItem = dicItems.FirstOrDefault(d => d.DisplayValue == displayValue);
                if (dicItem == null)
                {
                    // A miss drops the cached list so the next call queries again, which lets
                    // newly added dictionary items be found without waiting for the hour to pass.
                    FSCache.Remove(CacheKeyDictionaryItem_UserDicId);
                    return null;

                }
                return dicItem.ExternalID;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

     
        private async Task<string> TryDisplayValue(string key)
        {
            // Translates a department code to its display name using dictionary 2, matching either
            // Key or ExternalID. It returns null on empty input, no match or exception, and a miss
            // clears the cache as in the operator lookup.
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }

                IEnumerable<DictionaryItem> dicItems = null;
                if (FSCache.Contains(CacheKeyDictionaryItem_DeptDicId))
                {
                    dicItems = FSCache.Get<IEnumerable<DictionaryItem>>(CacheKeyDictionaryItem_DeptDicId);
                }

                if (dicItems == null||dicItems.Count()==0)
                {
                    dicItems = await _dictionaryItemService.Query(d => d.DictionaryID == DeptDicId);
                    FSCache.GetOrAdd(CacheKeyDictionaryItem_DeptDicId, () => dicItems, TimeSpan.FromHours(1));
                }
                   
                var dicItem = dicItems.FirstOrDefault(i=>i.Key==key || i.ExternalID==key);
                if (dicItem == null)
                {
                    FSCache.Remove(CacheKeyDictionaryItem_DeptDicId);
                    return null;                
                }
                return dicItem.DisplayValue;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }


        }
       

    }
}
