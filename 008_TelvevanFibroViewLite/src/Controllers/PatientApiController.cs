/*
 * Serves HTTP endpoints for patient records and their clinical scores, acting as a thin layer over
 * storage and domain services. Some actions run Dapper SQL straight on repository connections.
 * Others hand off to the patient service, or to the score service, which replies with a success
 * flag, a message and a payload. The exam service validates patients and finds the institution
 * tied to a patient's exams, which goes into change notifications sent after edits. Beyond the
 * services wired in the constructor there is no shared state, and most actions turn any exception
 * into an Error result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Dapper;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Pagination;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.Business.Interface.UserCase.Interface;
using Autofac;
using Dapper.Contrib.Extensions;
using Telvevan.FibroViewLite.Service;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;

namespace Telvevan.FibroViewLite.Controllers
{
    public class PatientApiController : ApiControllerBase
    {
        /// <summary>
        /// Database context whose repositories supply both the typed finders and the raw
        /// connections used for Dapper SQL.
        /// </summary>
        private readonly IDbContext _dbContext;
        /// <summary>
        /// Score operations; most return a pair whose inner Key is success and inner Value the
        /// message, with the payload in the outer Value.
        /// </summary>
        private IPatientScoreService patientScoreService;
        /// <summary>
        /// Resolved from the container rather than injected; every use goes through ?. so a null
        /// here only skips the notification.
        /// </summary>
        private readonly INotificationService _notification;
        /// <summary>
        /// Used to validate patients before saving and to find the institution that goes into
        /// change notifications.
        /// </summary>
        private IExamBIService examBIService;
        private readonly Telvevan.Business.Service.UserCase.Interface.IPatientService _patientService;
        public PatientApiController(IServiceContainer serviceContainer,
            IDbContext dbCxt,
            IPatientScoreService patientScoreService,
            IExamBIService examBIService
            ) : base(serviceContainer)
        {
            _dbContext = dbCxt;
            this.patientScoreService = patientScoreService;
            this._notification = serviceContainer.Resolve<INotificationService>();
            this.examBIService = examBIService;
            // Resolved with its fully qualified name, so this is the UserCase patient service and
            // not another type with the same short name.
            _patientService = serviceContainer.Resolve<Telvevan.Business.Service.UserCase.Interface.IPatientService>();
        }

        //修改为通过传入表达式来完成查询
        [HttpPost]
        public async Task<IHttpActionResult> Query(HttpRequestMessage request)
        {
            try
            {
                // The raw body text is the whole query; it is turned into a predicate over Patient
                // and run as is, with no deleted-row condition added, unlike GetAll.
                var rep = await request.Content.ReadAsStringAsync();
                var expression = GetExpression<Patient>(rep);


                var res = await _dbContext.PatientRepo.FindAllAsync(expression);
                _log.Debug($"PatientApi Query [{expression}][{res?.Count()} patients found]");
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryPatientsWithPagination([FromUri] int pageSize, [FromUri] int pageIndex, [FromBody] PatientFilter filter)
        {
            try

            {
                // pageSize and pageIndex come from the query string and the filter from the JSON
                // body, so a request without a body leaves filter null and pages through every
                // non-deleted patient.
                _log.Debug($"PatientApi QueryPatientsWithPagination [{filter?.PatientName},pageSize: {pageSize},pageIndex: {pageIndex},filter: {filter}]");
                string sql = "select * ";
                string countSql = "select count(1) ";
                // The FROM and WHERE part is shared by the count and the data query, so the
                // reported total always matches the rows being paged.
                string unionSql = "from fsconnect_patient where (isdeleted is null or isdeleted = 0)";
                var parameters = new DynamicParameters();

                if (filter != null)
                {
                    List<string> listFilters = new List<string>();
                    if (!string.IsNullOrEmpty(filter.PatientName))
                    {
                        // The same @patientName parameter is used for both columns, so a single
                        // bound value matches either the first or the last name.
                        listFilters.Add("(firstname like @patientName or lastname like @patientName)");
                        parameters.Add("patientName", $"%{filter.PatientName}%");
                    }
                    if (!string.IsNullOrEmpty(filter.PatientCode))
                    {
                        listFilters.Add("code like @patientCode");
                        parameters.Add("patientCode", $"%{filter.PatientCode}%");
                    }
                    if (listFilters.Count > 0)
                    {
                        // The conditions are joined with OR, so a row matches on name or on code.
                        // With name "Li" and code "07" the clause becomes "and ((firstname like
                        // @patientName or lastname like @patientName) or code like @patientCode)",
                        // with values "%Li%" and "%07%".
                        unionSql += $" and ({string.Join(" or ", listFilters)})";
                    }
                }

                // Convert.ToInt32 accepts whatever numeric type the provider returns for count(1).
                // The count and the page query both run on the channel-message repository's
                // connection.
                var recordCount = Convert.ToInt32(_dbContext.ChannelMessageRepo.Connection.ExecuteScalar(countSql + unionSql, parameters));

                string pagedSql = null;
                // Sorting by Ts DESC is added before paging, so page 0 holds the most recently
                // stamped patients. GetPagedSql fills pagedSql through ref and returns the result
                // envelope, whose Data is filled in on the next line.
                var res = (sql + unionSql + " order by Ts DESC ").GetPagedSql<Patient>(recordCount, pageSize, pageIndex, ref pagedSql, null, true);
                // The same parameters object is reused, so the filter values bind into the paged
                // SQL exactly as they did for the count.
                res.Data = await _dbContext.ChannelMessageRepo.Connection.QueryAsync<Patient>(pagedSql, parameters);

                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }


        [HttpGet]
        public async Task<IHttpActionResult> DeleteById(int id)
        {
            try
            {
                _log.Debug($"PatientApi DeleteById [{id}]");
                // All four soft deletes run in one ReadCommitted transaction, so the patient and
                // its exams, worklist entries and reports are either all marked or none are. The
                // connection is disposed together with the transaction.
                using (var transaction = _dbContext.BeginTransaction(IsolationLevel.ReadCommitted))
                using (transaction.Connection)
                {
                    try
                    {
                        var sqlcmdp = "";
                        // id is an int, so only its numeric text goes into these statements.
                        sqlcmdp += $"update fsconnect_patient set isdeleted=1 where ID={id};";
                        sqlcmdp += $"update exam set isdeleted=1 where PatientId={id};";
                        sqlcmdp += $"update fsconnect_worklist set isdeleted=1 where PatientId={id};";
                        sqlcmdp += $"update fsconnect_report set isdeleted=1 where PatientId={id};";
                        // The four statements go to the server as one batch on the transaction's
                        // connection.
                        await transaction.Connection.ExecuteAsync(sqlcmdp, null, transaction);
                        _log.Debug($"PatientApi DeleteById [{id}] success]");


                        transaction.Commit();
                        return Json(true);
                    }
                    catch (Exception)
                    {
                        // Rollback undoes any of the four updates already applied. The rethrow
                        // then reaches the outer catch, which turns it into an Error result.
                        transaction.Rollback();
                        throw;
                    }
                }


            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetById(string id)
        {
            try
            {
                // The id stays a string here and is passed to the patient service as is.
                var res = await _patientService.QueryById(id);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetByIds([FromBody] IEnumerable<int> ids)
        {
            try
            {
                // Dapper expands IN @ids into one parameter per element, so a body of [3, 5]
                // becomes a two-item IN list.
                var res = await _dbContext.PatientRepo.Connection.QueryAsync<Patient>($"select * from patient where ID IN @ids", new { ids = ids });

                _log.Debug($"PatientApi GetByIds [{ids}][{res?.Count()} patients found]");
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetByCode(string code)
        {
            try
            {
                // A null or empty code skips the query completely.
                if (!string.IsNullOrEmpty(code))
                {
                    // Exact code match only, with no deleted filter, so soft-deleted patients with
                    // this code are returned too.
                    var res = await _dbContext.PatientRepo.FindAllAsync(p => p.Code == code);
                    _log.Debug($"PatientApi GetByCode [{code}][{res?.Count()} patients found]");
                    return Json(res);
                }
                // This serializes the text "[]" as a JSON string, not an empty array.
                return Json("[]");
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                // IsDeleted is nullable, so null counts as not deleted, the same rule as the SQL
                // condition in QueryPatientsWithPagination.
                var res = await _dbContext.PatientRepo.FindAllAsync(x => x.IsDeleted == false || x.IsDeleted == null);

                _log.Debug($"PatientApi GetAll [{res?.Count()} patients found]");
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 传入一个元组
        /// Item1:patient
        /// Item2:sessionId
        /// </summary>
        /// <param name="tuple"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody] Tuple<Patient, string> tuple)
        {
            try
            {
                // A null tuple throws here and reaches the catch as an Error result, not a
                // BadRequest.
                Patient patient = tuple.Item1;
                // Item2 is the caller's session id; it is copied into the notification so
                // receivers can tell which session made the edit.
                string session = tuple.Item2;
                if (patient == null)
                {
                    return BadRequest();
                }
                // The timestamp is set before saving, so it is persisted together with the edit
                // and decides the patient's place in the Ts DESC paging.
                patient.Ts = DateTime.UtcNow;
                var result = await _patientService.Update(patient);
                _log.Debug($"PatientApi Updated [{result}]");
                // Notifications go out only when the service reports success, so a failed update
                // sends nothing.
                if (result)
                {
                    //Notify that the patient changed
                    var instId = await this.examBIService.GetInstitutionIdWithExamByPatient(patient);
                    _notification?.NotifyPatientChanged(new PatientChange()
                    {
                        Patient = patient,
                        PatientID = patient.ID.ToString(),
                        ChangedType = PatientChange.PatientChangedType.Edited,
                        SessionID = session,
                        InstitutionId = instId
                    });
                }
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdatePatientQuery([FromBody] Tuple<Patient, string> tuple)
        {
            try
            {
                Patient patient = tuple.Item1;
                string session = tuple.Item2;
                if (patient == null)
                {
                    return BadRequest();
                }

                // Validation runs before any write, and a failed check returns its message without
                // touching the database.
                var check = await examBIService.CheckPatient(patient);
                if (!check.Key)
                {
                    return Error(check.Value);
                }
                // The format string keeps only millisecond precision, so ticks finer than a
                // millisecond are dropped before the value is converted back and stored.
                patient.Ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff").ToDateTime();

                // Dapper.Contrib's UpdateAsync writes all mapped columns of the entity keyed by
                // its ID and returns true when a row was updated; unlike Update, this path skips
                // the patient service.
                if (await _dbContext.PatientRepo.Connection.UpdateAsync(patient))
                {
                    var instId = await this.examBIService.GetInstitutionIdWithExamByPatient(patient);
                    _notification?.NotifyPatientChanged(new PatientChange()
                    {
                        Patient = patient,
                        PatientID = patient.ID.ToString(),
                        ChangedType = PatientChange.PatientChangedType.Edited,
                        SessionID = session,
                        InstitutionId = instId
                    });
                }
                _log.Debug($"PatientApi Updated [{patient.ID}]");
                // The patient is returned even when UpdateAsync reported false; in that case no
                // notification was sent.
                return Json(patient);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> Create([FromBody] Patient patient)
        {
            try
            {

                var res = await this._patientService.Create(patient);

                // Replies with Ok rather than Json, so the global formatter serializes the service
                // result.
                return Ok(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpDelete]
        public async Task<IHttpActionResult> Delete(int id)
        {
            try
            {
                // Unlike DeleteById this removes the row for good, from the patient table, and
                // returns the number of rows affected.
                var res = await _dbContext.PatientRepo.Connection.ExecuteAsync($"delete from patient where id=@id", new { id = id });
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> CreateScoreMedicalIndexValue([FromBody] ScoreMedicalIndexValueReq reqModel)
        {
            try
            {
                // The checks run in order and stop at the first failure: with PatientID 4,
                // MedicalIllustrateID 2 and Result 0, only the value error is returned. A null
                // reqModel throws here and is caught below.
                if (reqModel.PatientID <= 0)
                {
                    return Error("患者ID不正确");
                }
                if (reqModel.MedicalIllustrateID <= 0)
                {
                    return Error("评分医疗指标说明ID不正确");
                }
                if (reqModel.Result <= 0)
                {
                    return Error("评分医疗指标值不应少于或等于0");
                }
                var result = await this.patientScoreService.CreateScoreMedicalIndexValue(reqModel);
                // The inner Key is the success flag and the inner Value the failure message; on
                // success only the outer Value is sent back.
                if (result.Key.Key)
                {
                    return Json(result.Value);
                }
                return Error(result.Key.Value);


            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi CreateScoreMedicalIndexValue error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetIndexIllustrateList()
        {
            try
            {
                // Returns every illustrate record with no filter.
                var res = await this._dbContext.ScoreMedicalIndexIllustrateRepo.FindAllAsync();
                _log.Debug($"PatientApi GetIndexIllustrateList [{res?.Count()} count]");
                return Json(res);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetIndexIllustrateList error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetMedicalIndexValueList(int illustrateID, int patientID)
        {
            try
            {
                // Same nested status pattern: on success the list is returned, otherwise only the
                // message.
                var result = await this.patientScoreService.GetMedicalIndexValueList(illustrateID, patientID);
                if (result.Key.Key)
                {
                    _log.Debug($"PatientApi GetMedicalIndexValueList [{result.Value?.Count()} count]");
                    return Json(result.Value);
                }
                return Error(result.Key.Value);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetMedicalIndexValueList error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetScoreParameter([FromUri] int patientId)
        {
            try
            {
                // Result shape as above; the payload is counted for the log before it is returned.
                var result = await this.patientScoreService.GetScoreParameter(patientId);
                if (result.Key.Key)
                {
                    _log.Debug($"PatientApi GetScoreParameter [{result.Value?.Count()} count]");
                    return Json(result.Value);
                }
                return Error(result.Key.Value);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetScoreParameter error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> ScoreCaculatorNewest([FromBody] ScoreCaculatorReq req)
        {
            try
            {
                var msg = new KeyValue<bool, string>() { Key = true };
                // A null request body gets a not-found message right away, and the score service
                // is never called.
                if (req == null)
                {
                    msg.Key = false;
                    msg.Value = "未找到该患者信息,请刷新后重试!";
                    return Error(msg.Value);
                }
                var result = await this.patientScoreService.ScoreCaculatorNewest(req);
                if (result.Key.Key)
                {
                    // Unlike the other score actions, this one returns the whole result, status
                    // pair included, not just the payload.
                    return Json(result);
                }
                return Error(result.Key.Value);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi ScoreCaculatorNewest error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetPatientScore(int patientID, string examUID)
        {
            try
            {
                var result = await this.patientScoreService.GetPatientScore(patientID, examUID);
                if (result.Key.Key)
                {
                    // Success is sent through Ok rather than Json, so serialization follows the
                    // configured formatter.
                    return Ok(result.Value);
                }
                return Error(result.Key.Value);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetPatientScore error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetScoreCaculatorRecord(int recordID)
        {
            try
            {
                // Looks up one saved calculation by record id, with the usual nested status
                // result.
                var result = await this.patientScoreService.GetScoreCaculatorRecord(recordID);
                if (result.Key.Key)
                {
                    return Json(result.Value);
                }
                return Error(result.Key.Value);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetScoreCaculatorRecord error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetScoreIllustrateList()
        {
            try
            {
                // This result has no status pair, so it is returned directly and may be null,
                // which the ?. in the log allows.
                var result = await this.patientScoreService.GetScoreIllustrateList();
                _log.Debug($"PatientApi GetScoreIllustrateList [{result?.Count()} count]");
                return Json(result);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetScoreIllustrateList error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdateMedicalIndexValue([FromBody] ScoreMedicalIndexValueEditReq model)
        {
            try
            {
                var result = await this.patientScoreService.UpdateMedicalIndexValue(model);
                // This service call returns a flat pair, Key success and Value message, so success
                // replies with just true.
                if (result.Key)
                {
                    return Json(result.Key);
                }
                return Error(result.Value);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi UpdateMedicalIndexValue error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdateScoreData(PatientScoreViewModel calculationRecord)
        {
            try
            {
                // The service result is sent back as is, success or not; only exceptions turn into
                // Error.
                var result = await this.patientScoreService.UpdateScoreRecordIdData(calculationRecord);
                return Json(result);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi UpdateScoreData error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> DeleteScoreData(int recordId)
        {
            try
            {
                // The record is read before it is deleted, since afterwards it may no longer be
                // found.
                var query = await this.patientScoreService.GetScoreCaculatorDataByRecordID(recordId);
                var result = await this.patientScoreService.DeleteScoreRecordData(recordId);
                if (result.Key)
                {
                    // Success is reported only when the delete succeeded and the earlier lookup
                    // succeeded with data. If the delete succeeded but the lookup did not, the
                    // lookup's message is returned as an error.
                    var scoreData = query.Key.Key ? query.Value : null;
                    if (scoreData != null)
                    {
                        return Json(new KeyValue<bool, string>() { Value = "删除成功。", Key = true });
                    };
                    return Error(query.Key.Value);
                }
                return Error(result.Value);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi DeleteScoreData error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> DeleteMedicalIndexValue(int id)
        {
            try
            {
                // Flat pair result as in UpdateMedicalIndexValue; success replies with true.
                var result = await this.patientScoreService.DeleteMedicalIndexValue(id);
                if (result.Key)
                {
                    return Json(result.Key);
                }
                return Error(result.Value);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi DeleteMedicalIndexValue error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetMedicTypeByScoreType([FromBody] MedicTypeByScoreTypeReq req)
        {
            try
            {
                // Nested status result; only the payload goes back on success.
                var res = await this.patientScoreService.GetMedicTypeByScoreType(req);
                if (res.Key.Key)
                {
                    return Json(res.Value);
                }
                return Error(res.Key.Value);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetMedicTypeByScoreType error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetScoreCaculatorDataByRecordID([FromUri] int recordId)
        {
            try
            {
                // The same lookup DeleteScoreData runs before deleting, here exposed as its own
                // endpoint.
                var res = await this.patientScoreService.GetScoreCaculatorDataByRecordID(recordId);
                if (res.Key.Key)
                {
                    return Json(res.Value);
                }
                return Error(res.Key.Value);

            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetScoreCaculatorDataByRecordID error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> CheckPatient([FromBody] Patient patient)
        {
            // This action has no try/catch, so exceptions from the exam service reach the Web API
            // pipeline directly instead of passing through Error.
            if (patient == null)
            {
                return BadRequest("CheckPatient : patient is not valid");
            }
            var check = await examBIService.CheckPatient(patient);
            if (!check.Key)
            {
                return Error(check.Value);
            }
            // Past the check, Key is always true, so a valid patient gets Ok(true).
            return Ok(check.Key);
        }



        #region FibroStation

        [HttpPost]
        public async Task<IHttpActionResult> VelmeTecPatientData(HttpRequestMessage request)
        {
            return Json(true);
        }

        #endregion

        [HttpGet]
        public async Task<IHttpActionResult> GetPatientExamCount(string code)
        {
            try
            {
                // Null or empty code returns -1 without a query, which a caller can tell apart
                // from a real count of 0.
                if (!string.IsNullOrEmpty(code))
                {
                    // Counting is left to the patient service, keyed by the patient code rather
                    // than the numeric ID.
                    var result = await this._patientService.GetPatientExamCount(code);
                    return Json(result);
                }
                return Json(-1);
            }
            catch (Exception ex)
            {
                _log.Error($"PatientApi GetExamCount error:{ex.Message}", ex);
                return Error(ex);
            }
            finally
            {
            }
        }
    }
}
