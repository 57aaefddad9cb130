/*
 * Keeps worklist rows (exam requests linked to patients) in the fsconnect_worklist table through a
 * repository and Dapper, and answers device and HIS queries about them. Writes go through Add,
 * Update, PatientArrived, Appointment, Cancel and Delete, and a successful write raises a
 * WorklistChange on a background task that first looks up the row's institution. Reads load rows,
 * usually with Patient and Institution, through Query and then narrow them in memory by time,
 * status, device and text filters. Device-facing calls turn rows into TransfertModel objects with
 * local times. Check-in numbers for arrivals come from the highest number already used since local
 * midnight.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Pagination;
using Telvevan.Core.Data.Sqlite;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Entities;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.DS.Services
{
    /// <summary>
    /// Implements both the worklist use-case interface and the generic data-service contract; the
    /// short public methods near the end map the second contract onto the fuller methods above.
    /// dbContext and LogError come from the base class.
    /// </summary>
    public class WorkListService : BaseService, IWorklistService, IDataService<Worklist>
    {
        /// <summary>
        /// Sentinel strings that mean no lower bound and no upper bound. They are matched by exact
        /// string equality against the WorklistRequest dates, so a value with a time part appended
        /// does not count as a sentinel.
        /// </summary>
        private const string DATE_MIN = "0001-01-01";
        private const string DATE_MAX = "9999-12-31";
        /// <summary>
        /// Read once, when the type is first used, and shared by every instance. Its Key selects
        /// MySQL or SQLite behaviour (the connection class in Add, the date bound in
        /// FindTransfertModelWorklistToday, insert result handling) and its Value is the connection
        /// string; nothing here reads the configuration again.
        /// </summary>
        private static KeyValue<Telvevan.Core.Data.DbType, string> dbTypeConfig = DatabaseConfigExtensions.GetFSDataBaseConnStr();
        /// <summary>
        /// Kept so that IConnectivityManager and IConfiguration can be resolved at call time in the
        /// HIS queries rather than in the constructor.
        /// </summary>
        private IServiceContainer _container;
        private INotificationService _notification;
        private ILogger _log;

        /// <summary>
        /// The logger and notification service are resolved once here. The later notification call
        /// is null-conditional, so a null notification service only skips notifications.
        /// </summary>
        public WorkListService(IServiceContainer container) : base(container)
        {
            _log = container.Resolve<ILogger>();
            _container = container;
            _notification = _container.Resolve<INotificationService>();
        }

        public TransfertModelWorklists FindTransfertModelWorklistToday(Dtos.Device device = null)
        {
            try
            {
                // Local midnight converted to UTC, because TimeArrival is compared in UTC; in
                // UTC+8, for example, local 00:00 becomes 16:00 UTC of the previous day. next is
                // 24 hours after that.
                var today = DateTime.Now.Date.ToUniversalTime();
                var next = today.AddDays(1);

                // On MySQL the upper bound becomes the next local midnight with no UTC conversion,
                // so the end of the window differs from SQLite by the local UTC offset.
                if (dbTypeConfig.Key == Telvevan.Core.Data.DbType.mySql)
                {
                    next = DateTime.Now.AddDays(1).Date;
                }

                var worklists = new List<Worklist>();
                {
                   // The repository query applies the lower time bound and the pending, active,
                   // not-deleted, has-patient and no-exam conditions, and it loads each row's
                   // Patient. The upper bound and the device test run in memory below.
                   worklists=dbContext.WorklistRepo.FindAll<Patient>(w =>w.TimeArrival >= today && w.Active == true && w.PatientId != null && w.ExamUid == null&& w.Status==Telvevan.Core.Data.WorklistStatus.Pending&&
                    (w.IsDeleted==null||w.IsDeleted==false),w=>w.Patient).ToList() ;
                };
                // Rows without a DsPatientUid are dropped, and MapTransfertModelPatient uses that
                // value as the patient Uid. A null device reaches MatchDevice as a null serial and
                // lets every row through.
                return GetTransfertModelWorklists(
                    worklists.Where(w =>
                        !string.IsNullOrEmpty(w.Patient?.DsPatientUid)
                        && w.TimeArrival <= next
                        && MatchDevice(w.TargetDevice, device?.SerialNumber)));
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the caller still receives the failure.
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Tests whether a serial number appears as a whole token in a worklist's target list. A
        /// missing serial means no device restriction, so every row matches. A row with no target
        /// device matches only an unrestricted request. Matching is exact and case-sensitive:
        /// 'A1|B2' splits into 'A1' and 'B2', so 'B2' matches but 'B' does not.
        /// </summary>
        public static bool MatchDevice(string targetDevice, string device)
        {
            if (string.IsNullOrEmpty(device))
            {
                return true;
            }

            if (string.IsNullOrEmpty(targetDevice))
            {
                return false;
            }

            var arr = targetDevice.Split(new char[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return arr.Contains(device);
        }

        public TransfertModelWorklists FindTransfertModelWorklistsWithCriteria(WorklistRequest req, Dtos.Device device = null)
        {
            try
            {
                // Both flags compare the raw request strings before parsing. Both dates are still
                // parsed even when a flag is set.
                var isMin = string.Equals(DATE_MIN, req.BeginDate);
                var isMax = string.Equals(DATE_MAX, req.EndDate);
                // A BeginDate without an offset is read as UTC. EndDate uses the default parse,
                // which treats an offset-less value as local time, so the same text gives
                // different instants for the two bounds outside UTC.
                var begin = DateTimeOffset.Parse(req.BeginDate, null, DateTimeStyles.AssumeUniversal);
                var end = DateTimeOffset.Parse(req.EndDate);

                IEnumerable<Worklist> worklists;
                // With the minimum sentinel the TimeBegin lower bound is left out entirely;
                // otherwise TimeBegin >= begin goes to the repository. The status, active,
                // not-deleted and no-exam conditions are the same in both branches, and neither
                // requires a PatientId.
                if (isMin)
                {
                    worklists = dbContext.WorklistRepo.FindAll<Patient>(w =>w.Active == true && w.ExamUid == null && w.Status == Telvevan.Core.Data.WorklistStatus.Pending &&
                    (w.IsDeleted == null || w.IsDeleted == false),w=>w.Patient) ;
                }
                else
                {
                    worklists = dbContext.WorklistRepo.FindAll<Patient>(w =>w.TimeBegin >= begin && w.Active == true && w.ExamUid == null && w.Status == Telvevan.Core.Data.WorklistStatus.Pending &&
                    (w.IsDeleted == null || w.IsDeleted == false), w => w.Patient);
                }

                // The upper bound is applied in memory to the loaded rows, and only when EndDate
                // is not the maximum sentinel.
                if (!isMax)
                {
                    worklists = worklists.Where(w => w.TimeBegin <= end);
                }

                // A null device skips the test altogether. A device with an empty SerialNumber
                // still matches every row through MatchDevice.
                if (device != null)
                {
                    worklists = worklists.Where(w => MatchDevice(w.TargetDevice, device.SerialNumber));
                }

                // Filters are evaluated only when at least one row remains. Each recognised field
                // narrows the sequence further, so several filters combine with AND; unrecognised
                // field names are ignored.
                if (req.Filters != null && worklists.Any())
                {
                    foreach (var filter in req.Filters)
                    {
                        if (filter.Field == "patient.FirstName")
                        {
                            // Leading and trailing '%' wildcards are stripped and the rest is
                            // matched as an ordinal, case-sensitive substring, so '%Li%' becomes
                            // 'Li' and matches 'Lily' but not 'lily'. Rows with no patient or no
                            // first name are excluded.
                            var firstname = filter.Value.Trim('%');
                            worklists = worklists.Where(x => x?.Patient?.FirstName?.Contains(firstname) ?? false);
                        }

                        if (filter.Field == "patient.LastName")
                        {
                            var lastname = filter.Value.Trim('%');
                            // Same substring rule as the first-name filter, applied to LastName.
                            worklists = worklists.Where(x => x?.Patient?.LastName?.Contains(lastname) ?? false);
                        }

                        {
                            if (filter.Field == "patient.Born")
                            {
                                // An empty or unparsable birth value leaves the sequence unchanged
                                // rather than excluding rows.
                                if (!string.IsNullOrEmpty(filter.Value))
                                {
                                    if (DateTime.TryParse(filter.Value, out DateTime birth))
                                    {
                                        worklists = worklists.Where(x =>
                                        {
                                            if (x == null)
                                            {
                                                return false;
                                            }

                                            // DateOfBirth is converted to local time and must
                                            // equal the parsed value exactly, time part included.
                                            // A row with no birth date is excluded.
                                            DateTime? date = x.Patient?.DateOfBirth?.ToLocalTime();
                                            return !date.HasValue ? false : date.HasValue ? date.Value == birth : true;
                                        });
                                    }
                                }
                            }
                        }

                        if (filter.Field == "patient.Uid")
                        {
                            // The trimmed value is matched as a substring of DsPatientUid or Code,
                            // or exactly against PatientId when it parses as an integer; -1 marks
                            // non-numeric input. For example, '%42%' matches a Code of '1422' and
                            // also PatientId 42.
                            var uid = filter.Value.Trim('%');
                            var pid = -1;
                            if (int.TryParse(uid, out int id))
                            {
                                pid = id;
                            }
                            worklists =
                                worklists.Where(x => (x?.Patient?.DsPatientUid?.Contains(uid) ?? false)
                               || (x?.Patient?.Code?.Contains(uid) ?? false)
                               || x?.PatientId == pid
                                );
                        }
                    }
                }

                return GetTransfertModelWorklists(worklists);
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        private TransfertModelWorklists GetTransfertModelWorklists(IEnumerable<Worklist> worklists)
        {
            // Materialises the sequence once, so every deferred repository and in-memory filter
            // from the caller runs here. An empty input yields an Items array of length zero, not
            // null.
            var transfertModelWorklists = new TransfertModelWorklists();

            var lists = new List<TransfertModelWorklist>();
            foreach (var worklist in worklists.ToList())
            {
                // Timebegin is filled from TimeArrival converted to local time. A row without an
                // arrival time gets default(DateTime), which is DateTime.MinValue.
                var transfertModelWorklist = new TransfertModelWorklist
                {
                    Uid = worklist.Uid,
                    Timebegin = worklist.TimeArrival?.ToLocalTime() ?? default(DateTime),
                    Patient = MapTransfertModelPatient(worklist)
                };
                lists.Add(transfertModelWorklist);
            }

            transfertModelWorklists.Items = lists.ToArray();
            return transfertModelWorklists;
        }

        /// <summary>
        /// Returns null when the worklist has no loaded Patient, so the caller's entry carries a
        /// null Patient.
        /// </summary>
        private static TransfertModelPatient MapTransfertModelPatient(Worklist worklist)
        {
            var patient = worklist.Patient;
            if (patient == null)
            {
                return null;
            }

            // Uid and DsPatientUid both carry DsPatientUid. Born is in local time and
            // BornSpecified shows whether a birth date exists. The doctor name falls back to
            // ApplyDocName when the patient has none, and the doctor Uid is always ApplyDocNo.
            var model = new TransfertModelPatient
            {
                Uid = patient.DsPatientUid,
                DsPatientUid = patient.DsPatientUid,
                LastName = patient.LastName,
                Name = patient.FirstName,
                Born = patient.DateOfBirth?.ToLocalTime(),
                BornSpecified = patient.DateOfBirth.HasValue,
                Code = patient.Code,
                Doctor = new TransfertFibxDoctor
                {
                    Name = patient.Doctor ?? worklist.ApplyDocName,
                    Uid = worklist.ApplyDocNo
                }
            };
            // Gender is converted through its text form. Enum.TryParse also accepts numeric text,
            // so IsDefined rejects numbers outside PatientGender. Anything that fails becomes
            // UNKNOWN with GenderSpecified false.
            if (Enum.TryParse(patient.Gender.ToString(), out PatientGender gender) && Enum.IsDefined(typeof(PatientGender), gender))
            {
                model.Gender = gender;
                model.GenderSpecified = true;
            }
            else
            {
                model.Gender = PatientGender.UNKNOWN;
                model.GenderSpecified = false;
            }

            return model;
        }

        /// <summary>
        /// Writes status 2 and active 0 in one statement and stamps ts with the current UTC time. A
        /// uid that matches no row updates nothing and returns false with no notification.
        /// </summary>
        public async Task<bool> Cancel(string id, UserInfo userInfo)
        {
            try
            {
                var ts = DateTime.UtcNow;
                var i = await dbContext.WorklistRepo.Connection.ExecuteAsync(
                    "update fsconnect_worklist set status=2,active=0,ts=@ts where uid=@id",
                    new
                    {
                        id = id,
                        ts = ts
                    });
                if (i == 1)
                {
                    NotifyWorklistChange(WorklistChange.WorklistChangedType.Cancelled, id);
                }

                return i == 1;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }
        /// <summary>
        /// Writes status 0, the new TimeBegin and the target device. dateTime.DateTime drops the
        /// offset, so the stored TimeBegin is the clock time as passed, whereas PatientArrived
        /// stores the UTC instant.
        /// </summary>
        public async Task<bool> Appointment(string id, DateTimeOffset dateTime, string target)
        {
            try
            {
                var ts = DateTime.UtcNow;
                var i = await dbContext.WorklistRepo.Connection.ExecuteAsync(
                    "update fsconnect_worklist set status=0, timebegin=@dateTime,targetdevice=@target,ts=@ts where uid=@id",
                    new
                    {
                        id = id,
                        dateTime = dateTime.DateTime,
                        ts = ts,
                        target = target
                    });
                // Raised as Updated only when exactly one row changed.
                if (i == 1)
                {
                    NotifyWorklistChange(WorklistChange.WorklistChangedType.Updated, id);
                }

                return i == 1;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Records an arrival inside one transaction on a connection from dbContext, and both the
        /// transaction and its connection are disposed when the method ends. IFNULL keeps an
        /// existing TimeBegin; only a missing one is set to the arrival time.
        /// </summary>
        public async Task<bool> PatientArrived(string id, DateTimeOffset dateTime, bool active = false, string targetDevice = null)
        {
            using (var transaction = dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                try
                {
                    var connection = transaction.Connection;
                    var ts = DateTime.UtcNow;
                    var i = 0;
                    string checkinNo = null;
                    // Only an activating arrival sets active=1 and allocates a check-in number. A
                    // plain arrival leaves active and CheckinNo as they are.
                    if (active)
                    {
                        // Reads the highest CheckinNo among rows that arrived since local
                        // midnight, passed as UTC text. It runs inside the same transaction, so
                        // the read and the following write share one connection. The column is
                        // read as text, so ordering is by string value.
                        checkinNo = await connection.QueryFirstOrDefaultAsync<string>("select CheckinNo from fsconnect_worklist where timearrival >= @today order by checkinNo desc limit 1",
                            new { today = DateTime.Today.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") },
                            transaction: transaction
                        );
                        // Leading zeros are stripped before parsing and restored by padding to
                        // three digits: '007' gives 8 and then '008', and '099' gives '100'. When
                        // no row arrived today the query returns null and '001' is written.
                        if (!string.IsNullOrEmpty(checkinNo) && int.TryParse(checkinNo.TrimStart('0'), out int checkNoIndex))
                        {
                            checkNoIndex++;
                            checkinNo = checkNoIndex.ToString().PadLeft(3, '0');
                        }

                        i = await connection.ExecuteAsync(
                       "update fsconnect_worklist set status=0, isarrived=1, active=1, targetdevice=@device, timebegin=IFNULL(timebegin,@dateTime), timearrival=@dateTime, ts=@ts, CheckinNo=@checkinNo where uid=@id",
                       new
                       {
                           id = id,
                           dateTime = dateTime.UtcDateTime,
                           ts = ts,
                           device = targetDevice,
                           checkinNo = checkinNo ?? "001"
                       }, transaction: transaction);
                    }
                    else
                    {
                        i = await connection.ExecuteAsync(
                   "update fsconnect_worklist set status=0, isarrived=1, targetdevice=@device, timebegin=IFNULL(timebegin,@dateTime), timearrival=@dateTime, ts=@ts where uid=@id",
                   new
                   {
                       id = id,
                       dateTime = dateTime.UtcDateTime,
                       ts = ts,
                       device = targetDevice
                   }, transaction: transaction);
                    }

                    // The commit comes before the notification, so a change is announced only once
                    // it is stored. A failure anywhere above rolls back and rethrows without
                    // notifying.
                    transaction.Commit();

                    if (i == 1)
                    {
                        NotifyWorklistChange(WorklistChange.WorklistChangedType.Arrived, id);
                    }

                    return i == 1;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    LogError(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Saves a worklist and its patient in one transaction on a connection opened here from
        /// dbTypeConfig, not from dbContext. The two UpdateType values decide, separately for
        /// patient and worklist, whether an existing row is overwritten (Modify always, Update only
        /// when something changed) and whether a missing one is inserted (New). The same instance
        /// is returned, with any Uid, PatientId, Status, CheckinNo and InstitutionId that were
        /// filled in.
        /// </summary>
        public async Task<Worklist> Add(Worklist worklist, UpdateType patientUpdateType = UpdateType.AddOrUpdate, UpdateType worklistUpdateType = UpdateType.AddOrUpdate)
        {
            if (worklist == null)
            {
                throw new ArgumentNullException(nameof(worklist));
            }

            try
            {
                IDbConnection conn = null;
                // Only SQLite and MySQL are handled. For any other database type conn stays null,
                // nothing is written and the worklist is returned unchanged.
                if (dbTypeConfig.Key == Telvevan.Core.Data.DbType.sqlite)
                {
                    conn = new SQLiteConnection(dbTypeConfig.Value);
                }
                else if (dbTypeConfig.Key == Telvevan.Core.Data.DbType.mySql)
                {
                    conn = new MySqlConnection(dbTypeConfig.Value);
                }

                if (conn != null)
                {
                    using (conn)
                    {
                        conn.Open();
                        // Uses ReadCommitted isolation. Whether to commit or roll back is decided
                        // in the finally block from hasException.
                        using (var transaction = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            bool hasException = false;
                            string createdUid = null;

                            try
                            {
                                // Add or update the patient.
                                await AddOrUpdatePatient(worklist, patientUpdateType, transaction);

                                // Add or update the exam request
                                Worklist committedWorklist = null;
                                // The stored row is looked up only when the caller supplied a Uid;
                                // without one the request can only be an insert.
                                if (!string.IsNullOrEmpty(worklist.Uid))
                                {
                                    committedWorklist = await transaction.Connection.QueryFirstOrDefaultAsync<Worklist>("SELECT w1.Uid,w1.Active ,w1.Comment ,w1.EsCloudWorklistId ,w1.EmrMessageId ,w1.IsArrived ,w1.SendingApplication ,w1.Status ,w1.TargetDevice ,w1.TimeArrival ,w1.TimeBegin ,w1.TimeEnd ,w1.MessageId ,w1.IsDeleted ,w1.PatientId ,w1.DataField1 ,w1.DataField2 ,w1.LongDataField ,w1.DICOMAccessionNumber ,w1.DICOMPatientID ,w1.DICOMStudyInstanceID ,w1.InPatientNo ,w1.OutPatientNo ,w1.CheckupPatientNo ,w1.BedNo ,w1.PatientType ,w1.ApplyDeptCode ,w1.ApplyDeptName ,w1.ApplyDocNo ,w1.ApplyDocName ,w1.OpDeptCode ,w1.OpDeptName ,w1.ExamTypeCode ,w1.ExamTypeName ,w1.ExamUid ,w1.CheckinNo ,w1.InstitutionId ,w1.Chargestate FROM fsconnect_worklist as w1 WHERE w1.uid=@uid ",
                                        new { uid = worklist.Uid });
                                }

                                if (committedWorklist != null && !string.IsNullOrEmpty(committedWorklist.Uid))
                                {
                                    // With Modify the stored row is always overwritten. With
                                    // Update it is overwritten only when HasChange finds a
                                    // difference in the compared fields. Otherwise an existing row
                                    // is left alone and nothing is notified.
                                    if (worklistUpdateType.HasFlag(UpdateType.Modify) || (worklistUpdateType.HasFlag(UpdateType.Update) && HasChange(committedWorklist, worklist)))
                                    {

                                        // Fields the caller left empty are copied from the stored
                                        // row so the full-row update does not blank them:
                                        // PatientId, ExamUid, CheckinNo and InstitutionId. A
                                        // stored IsDeleted of true is kept even if the incoming
                                        // row says otherwise.
                                        if (!worklist.PatientId.HasValue)
                                        {
                                            worklist.PatientId = committedWorklist.PatientId;
                                        }

                                        if (worklist.ExamUid == null)
                                        {
                                            worklist.ExamUid = committedWorklist.ExamUid;
                                        }

                                        if (worklist.CheckinNo == null)
                                        {
                                            worklist.CheckinNo = committedWorklist.CheckinNo;
                                        }

                                        if (!worklist.InstitutionId.HasValue)
                                        {
                                            worklist.InstitutionId = committedWorklist.InstitutionId;
                                        }

                                        if (committedWorklist.IsDeleted == true)
                                        {
                                            worklist.IsDeleted = true;
                                        }

                                        worklist.Ts = DateTime.Now.ToUniversalTime();
                                        // Dapper.Contrib's UpdateAsync writes every mapped column
                                        // of the row that has the entity's key and reports whether
                                        // a row was affected. The status-based notification is
                                        // queued here, before the commit in the finally block.
                                        var success = await transaction.Connection.UpdateAsync<Worklist>(worklist, transaction);

                                        if (success)
                                        {
                                            this.NotifyWorklistChange(worklist);
                                        }
                                    }
                                }
                                else if (worklistUpdateType.HasFlag(UpdateType.New))
                                {
                                    // A new row is inserted only when New is set. A
                                    // caller-supplied Uid that matched no row is kept; otherwise a
                                    // GUID string is generated.
                                    if (string.IsNullOrEmpty(worklist.Uid))
                                    {
                                        worklist.Uid = Guid.NewGuid().ToString();
                                    }

                                    // When no status is given, a row with a TimeBegin becomes
                                    // Pending and a row without one becomes ToBeFinished.
                                    if (!worklist.Status.HasValue)
                                    {
                                        if (worklist.TimeBegin.HasValue)
                                        {
                                            worklist.Status = Telvevan.Core.Data.WorklistStatus.Pending;
                                        }
                                        else
                                        {
                                            worklist.Status = Telvevan.Core.Data.WorklistStatus.ToBeFinished;
                                        }
                                    }

                                    // An active new row counts as arrived now. IsArrived is set,
                                    // TimeArrival defaults to the current UTC time, and a check-in
                                    // number is allocated by the same rule as in PatientArrived,
                                    // inside this transaction, replacing any CheckinNo the caller
                                    // supplied.
                                    if (worklist.Active == true)
                                    {
                                        worklist.IsArrived = true;
                                        if (!worklist.TimeArrival.HasValue)
                                        {
                                            worklist.TimeArrival = DateTime.Now.ToUniversalTime();
                                        }

                                        var checkinNo = await transaction.Connection.QueryFirstOrDefaultAsync<string>("select CheckinNo from fsconnect_worklist where timearrival >= @today order by checkinNo desc limit 1",
                                            new { today = DateTime.Today.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") },
                                            transaction: transaction
                                        );

                                        if (!string.IsNullOrEmpty(checkinNo) && int.TryParse(checkinNo.TrimStart('0'), out int checkNoIndex))
                                        {
                                            checkNoIndex++;
                                            checkinNo = checkNoIndex.ToString().PadLeft(3, '0');
                                        }
                                        worklist.CheckinNo = checkinNo ?? "001";
                                    }

                                    worklist.Ts = DateTime.Now.ToUniversalTime();
                                    if (!worklist.InstitutionId.HasValue)
                                    {
                                        // GetInstitutionId runs on its own dbContext transaction,
                                        // outside this one, and maps a target device found in
                                        // device_property to an institution ID. It returns null
                                        // when nothing matches.
                                        worklist.InstitutionId = await GetInstitutionId(worklist.TargetDevice);
                                    }

                                    int r = await transaction.Connection.InsertAsync<Worklist>(worklist, transaction);

                                    // On MySQL the value returned by InsertAsync is not used; r is
                                    // set to 1, so createdUid is recorded whenever the insert
                                    // returns. On SQLite a non-positive result leaves createdUid
                                    // null and sends no Created notification.
                                    if (dbTypeConfig.Key == Telvevan.Core.Data.DbType.mySql)
                                    {
                                        r = 1;
                                    }

                                    if (r > 0)
                                    {
                                        createdUid = worklist.Uid;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The error is logged here and again by the outer catch.
                                // hasException makes the finally block roll back instead of
                                // committing.
                                LogError(ex);
                                hasException = true;
                                throw;
                            }
                            finally
                            {
                                if (transaction != null)
                                {
                                    if (hasException)
                                    {
                                        transaction.Rollback();
                                    }
                                    else
                                    {
                                        // Created is raised only after a successful commit. For an
                                        // existing row, the status-based notification was queued
                                        // earlier, before the commit.
                                        transaction.Commit();
                                        if (createdUid != null)
                                        {
                                            NotifyWorklistChange(WorklistChange.WorklistChangedType.Created, createdUid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }

            return worklist;
        }

        /// <summary>
        /// Add or update the patient.
        /// </summary>
        private async Task AddOrUpdatePatient(Worklist worklist, UpdateType patientUpdateType, IDbTransaction transaction)
        {
            // Works on the caller's transaction and connection, so patient and worklist commit
            // together. A null Patient leaves the worklist untouched, including PatientId.
            var patient = worklist.Patient;
            var connection = transaction.Connection;
            if (patient != null)
            {
                // Ts is stamped before any decision, so the object carries it even when nothing is
                // written.
                patient.Ts = DateTime.Now.ToUniversalTime();
                // An ID of 0 means the caller did not identify the stored patient. It is then
                // looked up by DsPatientUid, or by Code only when DsPatientUid is empty. With
                // neither value no lookup runs and p stays null.
                if (patient.ID == 0)
                {
                    Patient p = null;
                    var sql = "SELECT p1.ID,p1.Active,p1.Code,p1.Contact, p1.DateOfBirth,p1.DicomAeTitle, p1.DicomPatientUid, p1.DsPatientUid,p1.EmrMessageId, p1.FirstName,p1.Gender ,p1.LastName,p1.ESCloudID,p1.Weight, p1.Doctor FROM fsconnect_patient as p1 where 1=1   ";
                    if (!string.IsNullOrEmpty(patient.DsPatientUid))
                    {
                        sql = sql + "and p1.dspatientuid=@dsPatientUid ";
                        p = await connection.QueryFirstOrDefaultAsync<Patient>(sql, new { dsPatientUid = patient.DsPatientUid });
                    }
                    else if (!string.IsNullOrEmpty(patient.Code))
                    {
                        sql = sql + "and p1.code=@code ";
                        p = await connection.QueryFirstOrDefaultAsync<Patient>(sql, new { code = patient.Code });
                    }

                    // A match takes over the stored ID, so the update targets that row. Update
                    // writes only when HasChange finds a difference, while Modify writes
                    // regardless.
                    if (p != null && p.ID > 0)
                    {
                        patient.ID = p.ID;
                        if (patientUpdateType.HasFlag(UpdateType.Modify) || (patientUpdateType.HasFlag(UpdateType.Update) && HasChange(p, patient)))
                        {
                            await connection.UpdateAsync<Patient>(patient, transaction);
                        }
                    }
                    else if (patientUpdateType.HasFlag(UpdateType.New))
                    {
                        // Inserted only when New is allowed, and the returned identity becomes the
                        // patient ID. Without New, an unmatched patient stays at ID 0 and gives
                        // the worklist no PatientId.
                        var id = await connection.InsertAsync<Patient>(patient, transaction);
                        patient.ID = id;
                    }
                }
                else
                {
                    // A caller-supplied non-zero ID is used as given and written when Modify or
                    // Update is set, without comparing against the stored row.
                    if (patientUpdateType.HasFlag(UpdateType.Modify) || (patientUpdateType.HasFlag(UpdateType.Update)))
                    {
                        await connection.UpdateAsync<Patient>(patient, transaction);
                    }
                }

                // A PatientId already on the worklist takes precedence over the patient's ID.
                if (!worklist.PatientId.HasValue && patient.ID != 0)
                {
                    worklist.PatientId = patient.ID;
                }
            }
        }

        /// <summary>
        /// An empty uid throws. Otherwise it returns the first row with that uid, loaded with
        /// Patient and Institution by default, or null.
        /// </summary>
        public async Task<Worklist> GetById(string uid, bool details = true)
        {
            if (string.IsNullOrEmpty(uid))
            {
                throw new ArgumentNullException(nameof(uid));
            }
            try
            {
                return (await Query(w => w.Uid == uid, details)).FirstOrDefault();
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Single entry point for repository reads. The expression goes to the repository, which
        /// also loads Patient and Institution when withDetails is true. A null expression throws
        /// before any query.
        /// </summary>
        public async Task<IEnumerable<Worklist>> Query(System.Linq.Expressions.Expression<Func<Worklist, bool>> query,
            bool withDetails = false)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            try
            {
                IEnumerable<Worklist> res = null;
                if (withDetails)
                {
                    res = await this.dbContext.WorklistRepo.FindAllAsync<Patient, Institution>(query, w => w.Patient, w1 => w1.Institution);
                }
                else
                {
                    res = await this.dbContext.WorklistRepo.FindAllAsync(query);
                }

                return res;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Overwrites the whole stored row on dbContext's connection, without a transaction, after
        /// normalising its fields. It returns whether a row was updated.
        /// </summary>
        public async Task<bool> Update(Worklist worklist)
        {
            if (worklist == null)
            {
                throw new ArgumentNullException(nameof(worklist));
            }
            try
            {
                // Ts is the current UTC time written as text with millisecond precision and
                // converted back with ToDateTime.
                worklist.Ts
                    = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff").ToDateTime();

                // The times must carry the right Kind. Utc values pass through unchanged, while
                // Local and Unspecified values are shifted by the local UTC offset.
                if (worklist.TimeArrival.HasValue)
                {
                    worklist.TimeArrival = worklist.TimeArrival.Value.ToUniversalTime();
                }

                if (worklist.TimeBegin.HasValue)
                {
                    worklist.TimeBegin = worklist.TimeBegin.Value.ToUniversalTime();
                }

                if (worklist.TimeEnd.HasValue)
                {
                    worklist.TimeEnd = worklist.TimeEnd.Value.ToUniversalTime();
                }

                // Same arrival rule as for a new active row in Add, except that an existing
                // CheckinNo is kept and only a blank one is allocated. Here the check-in lookup
                // runs without a transaction.
                if (worklist.Active == true)
                {
                    worklist.IsArrived = true;
                    if (!worklist.TimeArrival.HasValue)
                    {
                        worklist.TimeArrival = DateTime.Now.ToUniversalTime();
                    }

                    if (string.IsNullOrWhiteSpace(worklist.CheckinNo))
                    {
                        var checkinNo = await dbContext.WorklistRepo.Connection.QueryFirstOrDefaultAsync<string>(
                            "select CheckinNo from fsconnect_worklist where timearrival >= @today order by checkinNo desc limit 1",
                            new { today = DateTime.Today.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") }

                        );

                        if (!string.IsNullOrEmpty(checkinNo) && int.TryParse(checkinNo.TrimStart('0'), out int checkNoIndex))
                        {
                            checkNoIndex++;
                            checkinNo = checkNoIndex.ToString().PadLeft(3, '0');
                        }
                        worklist.CheckinNo = checkinNo ?? "001";
                    }
                }

                // A missing institution is derived from the target device list, as in Add.
                if (!worklist.InstitutionId.HasValue)
                {
                    worklist.InstitutionId = await GetInstitutionId(worklist.TargetDevice);
                }

                // The notification type follows the stored Status through the status-based
                // overload.
                var success = await dbContext.WorklistRepo.Connection.UpdateAsync(worklist);
                if (success)
                {
                    this.NotifyWorklistChange(worklist);
                }
                return success;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Maps Status to a change type: Cancelled to Cancelled, Pending to Updated, Acquiring to
        /// ExamStarted and Finished to ExamFinished (both with the ExamUid), and Suspended to
        /// Suspended. Any other status, such as ToBeFinished, sends nothing.
        /// </summary>
        private void NotifyWorklistChange(Worklist worklist)
        {
            if (worklist.Status == Telvevan.Core.Data.WorklistStatus.Cancelled)
            {
                this.NotifyWorklistChange(WorklistChange.WorklistChangedType.Cancelled, worklist.Uid);
                return;
            }

            if (worklist.Status == Telvevan.Core.Data.WorklistStatus.Pending)
            {
                this.NotifyWorklistChange(WorklistChange.WorklistChangedType.Updated, worklist.Uid);
                return;
            }

            if (worklist.Status == Telvevan.Core.Data.WorklistStatus.Acquiring)
            {
                this.NotifyWorklistChange(WorklistChange.WorklistChangedType.ExamStarted, worklist.Uid, worklist.ExamUid);
                return;
            }

            if (worklist.Status == Telvevan.Core.Data.WorklistStatus.Finished)
            {
                this.NotifyWorklistChange(WorklistChange.WorklistChangedType.ExamFinished, worklist.Uid, worklist.ExamUid);
                return;
            }

            if (worklist.Status == Telvevan.Core.Data.WorklistStatus.Suspended)
            {
                this.NotifyWorklistChange(WorklistChange.WorklistChangedType.Suspended, worklist.Uid);
            }
        }

        /// <summary>
        /// Removes the row physically. Any number of affected rows above zero counts as success,
        /// and an empty id throws before the query runs.
        /// </summary>
        public async Task<bool> Delete(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            try
            {
                var i = await dbContext.WorklistRepo.Connection.ExecuteAsync(
                    "delete from fsconnect_worklist where uid=@id",
                    new { id = id });

                if (i > 0)
                {
                    NotifyWorklistChange(WorklistChange.WorklistChangedType.Deleted, id);
                }

                return i > 0;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Task.Run returns at once and the task is handed to Forget with the logger, so the caller
        /// neither waits for the notification nor receives its exceptions.
        /// </summary>
        private void NotifyWorklistChange(WorklistChange.WorklistChangedType type, string worklistUid, string examUid = null)
        {
            Task.Run(async () =>
            {
                // The institution is looked up by worklist uid on the background task.
                // GetInstitutionIdByWorklistUid returns an empty string instead of throwing, so a
                // missing or failed lookup still sends the notification.
                var institutionId = await GetInstitutionIdByWorklistUid(worklistUid);
                _notification?.NotifyWorklistChanged(new WorklistChange
                {
                    Type = type,
                    UID = worklistUid,
                    ExamUID = examUid,
                    InstitutionId = institutionId,
                });
            }).Forget(_log);
        }

        /// <summary>
        /// Each worklist is added in its own transaction, so a failure in one does not undo the
        /// others. Add logs and rethrows a failed save; the loop goes on and the result is false.
        /// </summary>
        public async Task<bool> AddOrUpdate(IEnumerable<Worklist> worklists, UpdateType patientUpdateType, UpdateType worklistUpdateType)
        {
            try
            {
                // A null or empty sequence returns false without touching the database. Otherwise
                // the result is true only when every Add call finished without throwing.
                if (worklists?.Any() == true)
                {
                    bool saved = true;
                    foreach (var worklist in worklists)
                    {
                        try
                        {
                            await Add(worklist, patientUpdateType, worklistUpdateType);
                        }
                        catch (Exception)
                        {
                            saved = false;
                        }
                    }

                    return saved;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Only an exception outside the per-item loop, such as one from enumerating
                // worklists, lands here; it is logged and turned into false.
                LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Compares the stored row with the incoming one field by field to decide whether an
        /// Update-type save writes. Uid, Ts, ExamUid, CheckinNo and Origin, among others, are not
        /// compared, so a change in only those fields does not cause a write under Update.
        /// </summary>
        private bool HasChange(Worklist w1, Worklist w2)
        {
            return
                w1.Active != w2.Active
                || w1.Comment != w2.Comment
                || w1.EsCloudWorklistId != w2.EsCloudWorklistId
                || w1.EmrMessageId != w2.EmrMessageId
                || w1.IsArrived != w2.IsArrived
                || w1.SendingApplication != w2.SendingApplication
                || w1.Status != w2.Status
                || w1.TargetDevice != w2.TargetDevice
                || w1.TimeArrival != w2.TimeArrival
                || w1.TimeBegin != w2.TimeBegin
                || w1.TimeEnd != w2.TimeEnd
                || w1.MessageId != w2.MessageId
                || w1.IsDeleted != w2.IsDeleted
                || w1.PatientId != w2.PatientId
                || w1.DataField1 != w2.DataField1
                || w1.DataField2 != w2.DataField2
                || w1.LongDataField != w2.LongDataField
                || w1.DICOMAccessionNumber != w2.DICOMAccessionNumber
                || w1.DICOMPatientID != w2.DICOMPatientID
                || w1.DICOMStudyInstanceID != w2.DICOMStudyInstanceID
                || w1.InPatientNo != w2.InPatientNo
                || w1.OutPatientNo != w2.OutPatientNo
                || w1.CheckupPatientNo != w2.CheckupPatientNo
                || w1.BedNo != w2.BedNo
                || w1.PatientType != w2.PatientType
                || w1.ApplyDeptCode != w2.ApplyDeptCode
                || w1.ApplyDeptName != w2.ApplyDeptName
                || w1.ApplyDocNo != w2.ApplyDocNo
                || w1.ApplyDocName != w2.ApplyDocName
                || w1.OpDeptCode != w2.OpDeptCode
                || w1.OpDeptName != w2.OpDeptName
                || w1.ExamTypeCode != w2.ExamTypeCode
                || w1.ExamTypeName != w2.ExamTypeName
                || w1.InstitutionId != w2.InstitutionId
                || w1.Chargestate != w2.Chargestate;
        }

        /// <summary>
        /// Same rule for patients. ID and Ts, among others, are left out, so a difference in only
        /// those fields counts as no change.
        /// </summary>
        private bool HasChange(Patient p1, Patient p2)
        {
            return
                p1.Active != p2.Active
                || p1.Code != p2.Code
                || p1.Contact != p2.Contact
                || p1.DateOfBirth != p2.DateOfBirth
                || p1.DicomAeTitle != p2.DicomAeTitle
                || p1.DicomPatientUid != p2.DicomPatientUid
                || p1.DsPatientUid != p2.DsPatientUid
                || p1.EmrMessageId != p2.EmrMessageId
                || p1.FirstName != p2.FirstName
                || p1.Gender != p2.Gender
                || p1.LastName != p2.LastName
                || p1.ESCloudID != p2.ESCloudID
                || p1.Weight != p2.Weight
                || p1.Doctor != p2.Doctor;
        }

        /// <summary>
        /// Lists worklists whose last-modified stamp Ts lies in the range, optionally for one
        /// institution, with status, text and device filters. The result is a lazy sequence over
        /// the rows already loaded: each enumeration reruns the in-memory filters and builds fresh
        /// Worklist copies.
        /// </summary>
        public async Task<IEnumerable<Worklist>> GetByRange(
            DateTime? from,
            DateTime? to,
            int[] workListStatusArray,
            string fuzzySearch = null,
            string devices = null,
            string label = null,
            int? institutionId = null)
        {
            try
            {
                IEnumerable<Worklist> query;
                // Only one bound goes into the repository query: from when present, otherwise to.
                // When both are given, to is applied in memory below. Every branch requires a
                // non-null Status and a row that is not deleted, and loads Patient and
                // Institution.
                if (institutionId != null)
                {
                    if (from != null)
                    {
                        query = await Query(w => w.InstitutionId == institutionId && w.Ts >= from && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                    }
                    else if (to != null)
                    {
                        query = await Query(w => w.InstitutionId == institutionId && w.Ts <= to && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                    }
                    else
                    {
                        query = await Query(w => w.InstitutionId == institutionId && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                    }
                }
                else
                {
                    if (from != null)
                    {
                        query = await Query(w => w.Ts >= from && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                    }
                    else if (to != null)
                    {
                        query = await Query(w => w.Ts <= to && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                    }
                    else
                    {
                        query = await Query(w => w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                    }
                }
                if (from != null && to != null)
                {
                    query = query.Where(w => w.Ts <= to);
                }

                // The fuzzy text is trimmed and matched as a case-sensitive substring of the
                // worklist Uid or of the trimmed patient LastName, FirstName or Code. Blank
                // patient fields never match.
                if (!string.IsNullOrEmpty(fuzzySearch))
                {
                    query = query.Where(q =>
                        q.Uid.Contains(fuzzySearch.Trim())
                        || (q.Patient?.LastName != null && !string.IsNullOrWhiteSpace(q.Patient.LastName) && q.Patient.LastName.Trim().Contains(fuzzySearch.Trim()))
                        || (q.Patient?.FirstName != null && !string.IsNullOrWhiteSpace(q.Patient.FirstName) && q.Patient.FirstName.Trim().Contains(fuzzySearch.Trim()))
                        || (q.Patient?.Code != null && !string.IsNullOrWhiteSpace(q.Patient.Code) && q.Patient.Code.Trim().Contains(fuzzySearch.Trim()))
                        );
                }

                // A null status array leaves the rows unfiltered; an empty array removes them all.
                query = FilterByWorkListStatus(workListStatusArray, query);

                // devices is a comma list compared by substring, unlike the whole-token rule in
                // MatchDevice.
                if (!string.IsNullOrEmpty(devices))
                {
                    query = query.Where(i => ContainsDevices(i.TargetDevice, devices));
                }

                // Builds a new Worklist from the fields listed here and adds HasExamCount, which
                // is true whenever the row has an ExamUid. Fields not listed, such as
                // InstitutionId and Institution, keep their defaults in the result.
                query = query.Select(w => new Worklist
                {
                    Uid = w.Uid,
                    Active = w.Active,
                    Origin = w.Origin,
                    EsCloudWorklistId = w.EsCloudWorklistId,
                    MessageId = w.MessageId,
                    EmrMessageId = w.EmrMessageId,
                    Comment = w.Comment,
                    IsArrived = w.IsArrived,
                    Status = w.Status,
                    TimeArrival = w.TimeArrival,
                    TimeBegin = w.TimeBegin,
                    TimeEnd = w.TimeEnd,
                    PatientId = w.PatientId,
                    SendingApplication = w.SendingApplication,
                    TargetDevice = w.TargetDevice,
                    IsDeleted = w.IsDeleted,
                    ExamUid = w.ExamUid,
                    Ts = w.Ts,
                    InPatientNo = w.InPatientNo,
                    OutPatientNo = w.OutPatientNo,
                    CheckupPatientNo = w.CheckupPatientNo,
                    BedNo = w.BedNo,
                    PatientType = w.PatientType,
                    ApplyDeptCode = w.ApplyDeptCode,
                    ApplyDeptName = w.ApplyDeptName,
                    ApplyDocNo = w.ApplyDocNo,
                    ApplyDocName = w.ApplyDocName,
                    OpDeptCode = w.OpDeptCode,
                    OpDeptName = w.OpDeptName,
                    OperatorNo = w.OperatorNo,
                    OperatorName = w.OperatorName,
                    ExamTypeCode = w.ExamTypeCode,
                    ExamTypeName = w.ExamTypeName,
                    DataField1 = w.DataField1,
                    DataField2 = w.DataField2,
                    LongDataField = w.LongDataField,
                    Indication = w.Indication,
                    Patient = w.Patient,
                    DICOMAccessionNumber = w.DICOMAccessionNumber,
                    DICOMStudyInstanceID = w.DICOMStudyInstanceID,
                    DICOMPatientID = w.DICOMPatientID,
                    CheckinNo = w.CheckinNo,
                    EDCSubjectID = w.EDCSubjectID,
                    EDCProjectID = w.EDCProjectID,
                    EDCFollowUpID = w.EDCFollowUpID,
                    HasExamCount = w.ExamUid != null,
                    Chargestate= w.Chargestate
                });
                return query;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when any comma-separated entry of devices occurs as a substring of
        /// targetDevice, so 'DEV1' matches a target of 'DEV10,DEV2'. A row with no target device
        /// never matches.
        /// </summary>
        private bool ContainsDevices(string targetDevice, string devices)
        {
            if (string.IsNullOrEmpty(targetDevice))
            {
                return false;
            }

            var deviceArr = devices?.Split(',');
            foreach (var device in deviceArr)
            {
                if (targetDevice?.Contains(device) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same range pattern as GetByRange but on TimeBegin, with no institution, text or device
        /// filters and no projection. The result is materialised into a list, so the filters run
        /// once here.
        /// </summary>
        public async Task<IEnumerable<Worklist>> GetByRangeTimeBegin(
            DateTime? from,
            DateTime? to,
            int[] workListStatusArray)
        {
            try
            {
                IEnumerable<Worklist> query;
                if (from != null)
                {
                    query = await Query(w => w.TimeBegin >= from && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                }
                else if (to != null)
                {
                    query = await Query(w => w.TimeBegin <= to && w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                }
                else
                {
                    query = await Query(w => w.Status != null && (w.IsDeleted == false || w.IsDeleted == null), true);
                }

                if (from != null && to != null)
                {
                    query = query.Where(w => w.TimeBegin <= to);
                }

                query = FilterByWorkListStatus(workListStatusArray, query);

                return query.ToList();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the predicate (int)w.Status == s1 | (int)w.Status == s2 ... as an expression tree
        /// and compiles it to a delegate that is applied in memory. For [0, 2] it keeps rows whose
        /// Status converts to 0 or 2. Status must have a value for the conversion, and the callers'
        /// queries already require Status != null.
        /// </summary>
        private static IEnumerable<Worklist> FilterByWorkListStatus(int[] workListStatusArray, IEnumerable<Worklist> query)
        {
            if (workListStatusArray != null)
            {
                if (workListStatusArray.Length > 0)
                {
                    System.Linq.Expressions.Expression compareExp = null;
                    System.Linq.Expressions.ParameterExpression pe = System.Linq.Expressions.Expression.Parameter(typeof(Worklist), "w");
                    System.Linq.Expressions.UnaryExpression left = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.MakeMemberAccess(pe, typeof(Worklist).GetProperty(nameof(Worklist.Status))), typeof(int));
                    foreach (int status in workListStatusArray)
                    {
                        System.Linq.Expressions.Expression exp = System.Linq.Expressions.Expression.Equal(left, System.Linq.Expressions.Expression.Constant(status));
                        if (compareExp == null)
                        {
                            compareExp = exp;
                        }
                        else
                        {
                            // Each new comparison goes on the left of the growing OR, which does
                            // not change the result. Expression.Or on booleans evaluates both
                            // sides.
                            compareExp = System.Linq.Expressions.Expression.Or(exp, compareExp);
                        }
                    }

                    var where =
                    System.Linq.Expressions.Expression.Lambda<Func<Worklist, bool>>
                    (
                        compareExp,
                        pe
                    ).Compile();
                    query = query.Where(where);
                }
                else
                {
                    query = Enumerable.Empty<Worklist>();
                }
            }

            return query;
        }

        /// <summary>
        /// Asks each running connectivity channel that supports patient search to look the id up,
        /// awaiting them one after another; a null channel list counts as none, and a failing
        /// channel is logged and skipped. The local table is read only after all channels have been
        /// awaited, with configuration choosing the key.
        /// </summary>
        public async Task<IEnumerable<Worklist>> QueryHIS(string id,string targetDevices)
        {
            try
            {
                IEnumerable<IChannel> runningChannels = _container.Resolve<IConnectivityManager>().GetRunningChannels() ?? Enumerable.Empty<IChannel>();
                foreach (var channel in runningChannels)
                {
                    try
                    {
                        if (channel.SupportPatientSearch)
                        {
                            MessageData message = BuildPatientSearchFilter(id,targetDevices);
                            string data = JsonConvert.SerializeObject(message.Value);
                            await channel.Execute(data, message, ContentTypes.json);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }

                }

                // QueryHIS.MatchWorklistUid takes precedence over QueryHIS.MatchEmrMessageId. With
                // either set, at most one row is returned.
                bool matchWorklistUid = _container.Resolve<IConfiguration>().GetValue<bool>("QueryHIS.MatchWorklistUid");
                bool matchEmrMessageId = _container.Resolve<IConfiguration>().GetValue<bool>("QueryHIS.MatchEmrMessageId");

                if (matchWorklistUid)
                {
                    var worklistByUId = (await this.Query(w => w.Uid == id, true)).FirstOrDefault();
                    if (worklistByUId != null)
                    {
                        return new[] { worklistByUId };
                    }
                    else
                    {
                        return new Worklist[] { };
                    }
                }
                else if (matchEmrMessageId)
                {
                    var worklistsByEmrMessageId = (await this.Query(w => w.EmrMessageId == id, true)).FirstOrDefault();
                    if (worklistsByEmrMessageId != null)
                    {
                        return new[] { worklistsByEmrMessageId };
                    }
                    else
                    {
                        return new Worklist[] { };
                    }
                }
                else
                {
                    // By default the key is the patient's DsPatientUid or Code. Among matches
                    // without an exam, only the one with the greatest Ts is returned. If every
                    // match already has an exam, all matches are returned.
                    List<Worklist> worklists = (await this.Query(w => (w.Patient.DsPatientUid == id || w.Patient.Code == id) && w.ExamUid == null, true)).ToList();
                    if (worklists.Any())
                    {
                        return new[] { worklists.OrderBy(x => x.Ts).LastOrDefault() };
                    }
                    return (await this.Query(w => w.Patient.DsPatientUid == id || w.Patient.Code == id, true)).ToList();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Same channel broadcast as QueryHIS, with each identifier in its own field. The local
        /// lookup then uses the first non-empty identifier in this order: patientuid, inPatientID,
        /// cardID, other, workListID. With all of them empty it returns an empty array.
        /// </summary>
        public async Task<IEnumerable<Worklist>> QueryHISNew(string patientuid, string inPatientID, string workListID, string cardID, string targetDevices, string other)
        {
            try
            {
                IEnumerable<IChannel> runningChannels = _container.Resolve<IConnectivityManager>().GetRunningChannels() ?? Enumerable.Empty<IChannel>();
                foreach (var channel in runningChannels)
                {
                    try
                    {
                        if (channel.SupportPatientSearch)
                        {
                            MessageData message = BuildNewPatientSearchFilter(patientuid,workListID,cardID,other,inPatientID,targetDevices);
                            string data = JsonConvert.SerializeObject(message.Value);
                            await channel.Execute(data, message, ContentTypes.json);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }

                }
                // Same rule as the default branch of QueryHIS: the latest match without an exam,
                // or all matches when none is without one.
                if (!string.IsNullOrEmpty(patientuid))
                {
                    List<Worklist> worklists = (await this.Query(w => (w.Patient.DsPatientUid == patientuid || w.Patient.Code == patientuid) && w.ExamUid == null, true)).ToList();
                    if (worklists.Any())
                    {
                        return new[] { worklists.OrderBy(x => x.Ts).LastOrDefault() };
                    }
                    return (await this.Query(w => w.Patient.DsPatientUid == patientuid || w.Patient.Code == patientuid, true)).ToList();
                }
                else if (!string.IsNullOrEmpty(inPatientID))
                {
                    var worklistsById = (await this.Query(w => w.InPatientNo == inPatientID, true)).FirstOrDefault();
                    if (worklistsById != null)
                    {
                        return new[] { worklistsById };
                    }
                    else
                    {
                        return new Worklist[] { };
                    }
                }
                else if (!string.IsNullOrEmpty(cardID))
                {
                    var worklistsByHos = (await this.Query(w => w.Patient.HospitalCardNo == cardID, true)).FirstOrDefault();
                    if (worklistsByHos != null)
                    {
                        return new[] { worklistsByHos };
                    }
                    else
                    {
                        return new Worklist[] { };
                    }
                }
                else if (!string.IsNullOrEmpty(other))
                {
                    // other is compared exactly with the patient's DataField1, DataField2 and
                    // LongDataField, and the first matching row is returned.
                    var worklistsByHos = (await this.Query(w => w.Patient.DataField1 == other || w.Patient.DataField2 == other || w.Patient.LongDataField == other, true)).FirstOrDefault();
                    if (worklistsByHos != null)
                    {
                        return new[] { worklistsByHos };
                    }
                    else
                    {
                        return new Worklist[] { };
                    }
                }
                else if (!string.IsNullOrEmpty(workListID))
                {
                    var worklistsById = (await this.Query(w => w.Uid == workListID, true)).FirstOrDefault();
                    if (worklistsById != null)
                    {
                        return new[] { worklistsById };
                    }
                    else
                    {
                        return new Worklist[] { };
                    }
                }
                else
                {
                    return new Worklist[] { };
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Id and PatientId both carry the searched value, next to the target device list.
        /// </summary>
        private static MessageData BuildPatientSearchFilter(string id,string targetDevices)
        {
            MessageData data = new MessageData(new
            {
                Id = id,
                PatientId = id,
                TargetDevices = targetDevices
            });

            return data;
        }
        /// <summary>
        /// The identifiers use snake_case member names and the device list uses TargetDevices.
        /// Renaming a member changes the object handed to the channel.
        /// </summary>
        private static MessageData BuildNewPatientSearchFilter(string patient_uid, string worklist_uid, string card_id, string other, string inpatient_uid, string targetDevices)
        {
            MessageData data = new MessageData(new
            {
                patient_uid = patient_uid,
                worklist_uid = worklist_uid,
                card_id = card_id,
                other = other,
                inpatient_uid = inpatient_uid,
                TargetDevices = targetDevices
            });
            return data;
        }

        /// <summary>
        /// Pages the GetWorkList result. Rows without a Patient are dropped and the rest are
        /// ordered by Ts, newest first. PageIndex is zero-based, so PageIndex 2 with PageSize 20
        /// skips 40 rows and takes up to 20. The total is counted over the same filtered rows, and
        /// the page and the count each enumerate the lazy sequence separately.
        /// </summary>
        public async Task<PaginationResponse<Worklist>> GetWorkListPage(WorklistFilter filter)
        {
            try
            {
                var list = await GetWorkList(filter);
                //remove error data
                list = list.Where(x => x.Patient != null);
                //take page
                var worklists = new PaginationResponse<Worklist>
                (
                    list.OrderByDescending(x => x.Ts)
                    .Skip(filter.PageIndex * filter.PageSize)
                    .Take(filter.PageSize).ToList(),
                    list.Count(),
                    filter.PageIndex,
                    filter.PageSize
                );

                return worklists;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }
        /// <summary>
        /// Passes the filter's range on to GetByRange. TimeRange must not be null, because both of
        /// its bounds are read.
        /// </summary>
        public async Task<IEnumerable<Worklist>> GetWorkList(WorklistFilter filter)
        {


            DateTime? beginTime = filter.TimeRange.From ?? null;
            DateTime? endTime = filter.TimeRange.To ?? null;

            // filter 的时间段 全部算utc时间
            if (filter.Label == "当日")
            {
                // For the label checked above, the start becomes local midnight in UTC, replacing
                // any From value, while To is kept.
                beginTime = DateTime.Now.Date.ToUniversalTime();
            }
            
            // label is passed as null; the filter's Label is only used for the check above.
            return await this.GetByRange(beginTime, endTime, filter.WorkListStatusArray, filter.FuzzySearch, filter.Devices, null, filter.InstitutionId);
        }

        /// <summary>
        /// Searches by patient uid only, with every other identifier null.
        /// </summary>
        public async Task<IEnumerable<Worklist>> QueryHISNew(string patientuid, string targetDevices)
        {
            return await QueryHISNew(patientuid, null, null, null, targetDevices, null);
        }

        public async Task<bool> MakeAppointment(string id, DateTimeOffset dateTime, string targetDevice, UserInfo userInfo)
        {
            return await Appointment(id, dateTime, targetDevice);
        }

        public async Task<bool> PatientArrived(string id, UserInfo userInfo, DateTimeOffset? dateTime = null, bool active = false, string targetDevice = null)
        {
            // A missing time defaults to the current instant in UTC.
            return await PatientArrived(id, dateTime ?? DateTimeOffset.UtcNow, active, targetDevice);
        }

        public async Task<bool> DeleteModel(ExtendMessageData<Worklist> model)
        {
            // A null model or message gives a null uid, which Delete rejects with
            // ArgumentNullException.
            return await Delete(model?.MessgaeData?.Uid);
        }

        public async Task<IEnumerable<Worklist>> GetByIds(IEnumerable<string> ids)
        {
            // A null id list is treated as empty. The list is captured by the expression passed to
            // Query.
            var uids = (ids ?? Enumerable.Empty<string>()).ToList();
            return await Query(w => uids.Contains(w.Uid), true);
        }

        public async Task<bool> CreateOrUpdate(IEnumerable<Worklist> worklists, UpdateType patientUpdateType, UpdateType worklistUpdateType)
        {
            return await AddOrUpdate(worklists, patientUpdateType, worklistUpdateType);
        }

        public async Task<Worklist> Create(Worklist model)
        {
            return await Add(model, UpdateType.AddOrUpdate, UpdateType.AddOrUpdate);
        }

        public async Task<IEnumerable<Worklist>> GetAll(bool withDetails = false)
        {
            // Returns every row with a status, whether deleted or not.
            return await this.Query(w => w.Status != null, withDetails);
        }

        public async Task<Worklist> GetById(string id)
        {
            return await this.GetById(id, true);
        }

        public async Task<bool> RecheckVerify(string uid)
        {
            // Returns true when the worklist exists and the same patient has no other active,
            // arrived, pending, not-deleted worklist without an exam on the same target device
            // whose TimeBegin is on or after local midnight today. A missing worklist gives false.
            var worklist = await this.GetById(uid);
            if (worklist != null)
            {
                var work = await Query(x => x.Uid != uid && x.PatientId == worklist.PatientId && x.Active == true && x.IsArrived == true && x.TargetDevice == worklist.TargetDevice
                && x.Status == Telvevan.Core.Data.WorklistStatus.Pending && x.ExamUid == null && x.TimeBegin >= DateTimeOffset.Now.Date, false);

                return work != null && work.Where(x => x.IsDeleted != true).Count() == 0;
            }

            return false;
        }

        /// <summary>
        /// 根据worklist 查询 exam 表中是否有数据
        /// </summary>
        public async Task<bool> GetExamCount(string worklistUid)
        {
            try
            {
                // Checks first that the worklist exists, then counts exams reached through the
                // worklist's patient, so any exam of that patient counts, not only one tied to
                // this worklist. An unknown uid returns false without the second query.
                var SQl = "select * from fsconnect_worklist where uid = @uid";
                var worklist = await dbContext.WorklistRepo.Connection.QueryAsync<Worklist>(SQl, new { uid = worklistUid });
                if (worklist != null && worklist.Any())
                {
                    var sql = @"  SELECT 
                                            fsw.uid ,
                                            COUNT(e.ExamUID) AS ExamCount
                                        FROM 
                                            fsconnect_worklist fsw
                                        JOIN 
                                            fsconnect_patient fp ON fsw.patientid = fp.ID 
                                        JOIN 
                                            exam e ON fp.id = e.patientid
                                        Where
                                         	fsw.uid  = @worklistUid 
                                        GROUP BY 
                                            fsw.patientid; ";
                    var worklistWithExamCounts = await dbContext.WorklistRepo.Connection.QueryAsync<WorklistWithExamCount>(sql, new { worklistUid = worklistUid });

                    if (worklistWithExamCounts != null)
                    {
                        // When the join finds no exam, no group comes back, and the lifted
                        // comparison of null with zero yields false.
                        return worklistWithExamCounts.FirstOrDefault()?.ExamCount > 0;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the institution's InstitutionId text, not the numeric ID stored on worklists. An
        /// unknown uid, a worklist without an institution, or a query error all give an empty
        /// string.
        /// </summary>
        public async Task<string> GetInstitutionIdByWorklistUid(string worklistUid)
        {
            try
            {
                var sql = @"  SELECT
                              i.* 
                            FROM
                              institutions i
                              LEFT JOIN fsconnect_worklist w ON i.id = w.InstitutionId 
                            WHERE
                              w.uid = @worklistUid; ";
                var institution = await dbContext.WorklistRepo.Connection.QueryFirstOrDefaultAsync<Institution>(sql, new { worklistUid = worklistUid });
                if (institution != null)
                {
                    _log.Info("Calling GetInstitutionIdByWorklistUid Query InstitutionId is " + institution.InstitutionId);
                    return institution.InstitutionId;
                }
                else
                {
                    _log.Info("Calling GetInstitutionIdByWorklistUid Query Institution is null");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Calling GetInstitutionIdByWorklistUid Error", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolves a comma-separated target device list to the numeric institution ID. Dapper
        /// expands the array into IN (...), device_property values are matched against
        /// institutions.InstitutionId, and the first ID returned is used. Empty input returns null
        /// without a query, and a query error is rolled back and also yields null.
        /// </summary>
        private async Task<int?> GetInstitutionId(string targetDevice)
        {
            if (string.IsNullOrEmpty(targetDevice))
            {
                return null;
            }

            // Splits only on commas, so a list that uses '|' or spaces, as MatchDevice allows, is
            // looked up as a single device name.
            var tArr = targetDevice.Split(',');
            using (var transaction = dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                try
                {
                    var conn = transaction.Connection;
                    var sql = $"SELECT inst.ID FROM device_property dp " +
                              $"inner JOIN institutions inst ON dp.value  = inst.InstitutionId " +
                              $" WHERE dp.device IN @devices";
                    var id =
                        await conn.QueryFirstOrDefaultAsync<int?>(sql, new { devices = tArr });
                    if (id != null)
                        return id;
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                }
            }
            return null;
        }
    }
}
