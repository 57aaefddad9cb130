/*
 * Links an uploaded exam to a patient record, creating or updating the patient first, and checks
 * whether an exam's report may be published. SavePatient picks a patient key from the request and
 * looks it up by DsPatientUid. It then inserts the patient through AddPatient, or merges and
 * conditionally saves it through HasChange and UpdatePatient. It finally calls AssignPatient,
 * which polls the exam service until the exam exists. Results come back as
 * FibxUploadResponseInternal.
 */
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Repository;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.DS.Services
{
    public class ExamDataService : BaseService
    {

        /// <summary>
        /// The constructors set this field and the three below; the fields ending in Ref are set
        /// only by the five-argument constructor.
        /// </summary>
        private IConfiguration _configuration;
        private IExamService _examService;
        INotificationService _examNotificationService;
        IUserManagerService _userManager;
        private IExamService _examServiceRef;
        private IConfiguration _configurationRef;
        private INotificationService _notificationServiceRef;
        /// <summary>
        /// Only this constructor sets _userManager, so CanPublishReport writes its audit entry only
        /// when built through it.
        /// </summary>
        public ExamDataService(ILogger logger, IDbContext dbContext, IExamService examService, IConfiguration configuration, INotificationService examNotificationService, IUserManagerService userManager) : base(logger, dbContext)
        {
            _configuration = configuration;
            _examNotificationService = examNotificationService;
            _examService = examService;
            _userManager = userManager;
        }

        /// <summary>
        /// IsUploadSuccess carries the text "true" or "false" rather than a bool; PatientId is null
        /// when inserting a new patient failed.
        /// </summary>
        public class FibxUploadResponseInternal
        {
            public bool IsUploadCompleted { get; set; }
            public string IsUploadSuccess { get; set; }

            public int? PatientId { get; set; }

        }

        public async Task<FibxUploadResponseInternal> SavePatient(PatientUploadRequest req, Dtos.Device device = null)
        {
            if (req == null)
            {
                throw new ArgumentNullException(nameof(req));
            }

            if (req.Patient == null)
            {
                throw new ArgumentNullException(nameof(req));
            }
            try
            {


                // Takes the first non-null of DsPatientUid, DicomPatientUid and Uid. For example,
                // with DsPatientUid null and DicomPatientUid "D1", the lookup below compares
                // stored DsPatientUid values against "D1".
                string patientid = req.Patient.DsPatientUid ?? req.Patient.DicomPatientUid ?? req.Patient.Uid;
                int pid = -1;
                // With an empty key pid stays -1, so no patient is saved or assigned, yet the
                // result still reports success with PatientId -1.
                if (!string.IsNullOrEmpty(patientid))
                {
                    var p = dbContext.PatientRepo.Find(x => x.DsPatientUid == patientid);

                    if (p == null)
                    {
                        pid = await AddPatient(req.Patient.ToPatient());
                        if (pid == -1)
                        {
                            return new FibxUploadResponseInternal { IsUploadCompleted = false, IsUploadSuccess = "false", PatientId = null };
                        }
                    }
                    else
                    {
                        pid = p.ID;
                        // Merges the request onto the stored row, and the save is skipped when
                        // none of the fields HasChange compares differ.
                        var updatedpatient = req.Patient.ToPatient(p);
                        if (HasChange(updatedpatient, p))
                        {
                            await UpdatePatient(updatedpatient);
                        }
                    }
                }
                var fibuid = req.FibxUid;
                if (pid != -1)
                {
                    if (!await AssignPatient(fibuid, pid))
                    {
                        // The patient row is already saved at this point, so a failed assignment
                        // still returns its id.
                        return new FibxUploadResponseInternal { IsUploadCompleted = false, IsUploadSuccess = "false", PatientId = pid };
                    }
                }
                return new FibxUploadResponseInternal { IsUploadCompleted = true, IsUploadSuccess = "true", PatientId = pid };
            }

            catch (Exception ex)
            {
                logger.Error(ex);
                // Rethrows after logging, so callers see the original exception rather than a
                // failure response.
                throw;
            }
        }

        /// <summary>
        /// Compares seven fields only, so differences in any other field, such as Ts or
        /// DsPatientUid, never trigger an update.
        /// </summary>
        private bool HasChange(Patient p1, Patient p2)
        {
            if (p1.LastName == p2.LastName && p1.FirstName == p2.FirstName && p1.Code == p2.Code && p1.DateOfBirth == p2.DateOfBirth && p1.Gender == p2.Gender && p1.Height == p2.Height && p1.Weight == p2.Weight)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polls until the exam is found. The budget of 60 drops by 5 per miss, giving at most 12
        /// lookups and about 24 seconds of sleeping at 2000 ms each.
        /// </summary>
        public async Task<bool> AssignPatient(string fibxuid, int pid)
        {
            int second = 60;
            while (second > 0)
            {
                var exam = await _examService.GetById(fibxuid);
                if (exam != null)
                {
                    // The user context pairs a UserInfo carrying the exam's InstitutionId with the
                    // static UserInfo.SessionID.
                    await _examService.AssignToPatient(fibxuid, pid, (new UserInfo() { InstitutionId = exam.InstitutionId }, UserInfo.SessionID));
                    // Changes only the exam object fetched above and is not saved by this method.
                    exam.PatientId = pid.ToString();
                    return true;
                }
                else
                {
                    System.Threading.Thread.Sleep(2000);
                    second -= 5;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the audit entry before asking the exam service, so the log is written whatever
        /// the answer turns out to be.
        /// </summary>
        public async Task<bool> CanPublishReport(Telvevan.Core.Data.Exam exam)
        {
            if (_userManager != null)
            {
                await _userManager.CreateAuditLog(
                    new AuditLog()
                    {
                        Place = "检查报告管理",
                        Operate = "自动绑定检查报告到患者档案,报告ID:" + exam?.ExamUID + ",患者ID:" + exam?.PatientId,
                        Result = "成功",
                    });
            }

            var tuple = Tuple.Create(exam, UserInfo.SessionID);
            return await _examService.CanPublishReport(tuple);

        }
        public ExamDataService(ILogger logger, IDbContext dbContext, IExamService examService, IConfiguration configuration, INotificationService notificationService) : base(logger, dbContext)
        {
            _examServiceRef = examService;
            _configurationRef = configuration;
            _notificationServiceRef = notificationService;
            _examService = examService;
            _configuration = configuration;
            _examNotificationService = notificationService;
        }
        /// <summary>
        /// Writes the whole entity by its key through Dapper.Contrib and returns whether a row was
        /// updated.
        /// </summary>
        private async Task<bool> UpdatePatient(Patient patient)
        {
            return await dbContext.PatientRepo.Connection.UpdateAsync(patient);
        }
        /// <summary>
        /// Stamps Ts in UTC, inserts inside a transaction and returns the new key from InsertAsync.
        /// On any exception it rolls back, logs and returns -1, which SavePatient treats as
        /// failure. The connection is disposed with the transaction.
        /// </summary>
        private async Task<int> AddPatient(Patient patient)
        {
            int pid = 0;
            patient.Ts = DateTime.UtcNow;
            using (var transaction = dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                try
                {
                    pid = await transaction.Connection.InsertAsync<Patient>(patient, transaction);
                    transaction.Commit();
                }
                catch (Exception ex)
                {

                    transaction.Rollback();
                    logger.Error(ex);
                    return -1;
                }
            }
            return pid;
        }

        /// <summary>
        /// Fills an entity in place from the request and always marks it active, with UI origin and
        /// a fresh Ts.
        /// </summary>
        private void UpdatePatient(PatientUploadRequest patientUploadRequest, Dtos.Device device, Patient patient)
        {
            // ID is overwritten only when Uid parses as an integer; otherwise the existing ID is
            // kept.
            if (int.TryParse(patientUploadRequest.Patient.Uid, out var id))
            {
                patient.ID = id;
            }
            patient.Active = true;
            patient.DateOfBirth = patientUploadRequest.Patient.Born;
            patient.FirstName = patientUploadRequest.Patient.Name;

            patient.LastName = patientUploadRequest.Patient.LastName;
            patient.Origin = DataOrigin.UI.ToString();
            patient.DsPatientUid = patientUploadRequest.Patient.Code;
            patient.Ts = DateTime.UtcNow;

            // Parses the request gender's text form; an unrecognised value leaves the current
            // Gender unchanged.
            if (Enum.TryParse<Gender>($"{patientUploadRequest.Patient.Gender}", out var gender))
            {
                patient.Gender = gender;
            }
        }
    }
}
