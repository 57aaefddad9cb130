/*
 * Stores and reads patient rows through the db context's PatientRepo and its connection, and
 * counts a patient's exams with raw SQL. Create inserts inside a transaction and then re-reads the
 * saved row by its new ID; its failures are logged and return null. Delete only sets isdeleted,
 * and GetAll leaves such rows out, while the ID, UID, ID-list and predicate queries do not filter
 * them.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public class PatientService : IPatientService, IDataService<Core.Data.Patient>
    {
        private IDbContext _dbContext;
        private ILogger _log;
        IServiceContainer _container;
        public PatientService(IServiceContainer container)
        {
            _log = container.Resolve<ILogger>();
            _container = container;
            _dbContext = container.Resolve<IDbContext>();
        }
        #region base
        /// <summary>
        /// Sets Ts and fills an empty DsPatientUid on the caller's object before inserting, so the
        /// caller sees both values even if the insert fails.
        /// </summary>
        public async Task<Patient> Create(Core.Data.Patient patient)
        {
            try
            {
                patient.Ts = DateTime.UtcNow;
                if (string.IsNullOrEmpty(patient.DsPatientUid))
                {
                    patient.DsPatientUid = Guid.NewGuid().ToString();
                }
                var result = 0;
                using (var transaction = _dbContext.BeginTransaction())
                using (transaction.Connection)
                {
                    try
                    {
                        // Dapper.Contrib's InsertAsync returns the generated key of the new row,
                        // and that key is used below to re-read the row.
                        result = await transaction.Connection.InsertAsync(patient, transaction);
                        transaction.Commit();

                    }
                    catch (Exception e)
                    {
                        // After rollback, the return leaves through both using blocks, so the
                        // connection is still disposed.
                        transaction.Rollback();
                        _log.Error(e);
                        return null;
                    }
                }
                _log.Debug($"PatientApi Created [{result}]");
                // A result of 0 also goes on to the lookup. For example, new key 57 runs
                // FindAllAsync(p => p.ID == 57) and returns that one row. No match gives null, and
                // more than one match makes SingleOrDefault throw, which the outer catch turns
                // into null.
                if (result >= 0)
                {
                    var reget = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == result);
                    return reget?.SingleOrDefault();
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// An existing Ts of unspecified kind is taken as UTC; any other is converted to UTC, for
        /// example a local 08:00 at UTC+8 becomes 00:00 UTC. A missing Ts is set to the current UTC time.
        /// </summary>
        public async Task<bool> Update(Core.Data.Patient patient)
        {
            patient.Ts = patient.Ts.HasValue
                ? (patient.Ts.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(patient.Ts.Value, DateTimeKind.Utc) : patient.Ts.Value.ToUniversalTime())
                : DateTime.UtcNow;
            // Ts is normalized on the caller's object before the update, so the caller keeps the
            // stored value.
            var result = await _dbContext.PatientRepo.UpdateAsync(patient);
            _log.Debug($"PatientApi Updated [{result}]");
            return result;
        }

        public async Task<IEnumerable<Patient>> QueryByDsPatientUid(string dsPatientUid)
        {
            // There is no isdeleted filter; every matching row comes back, and none gives an empty
            // sequence.
            var sql = "select * from fsconnect_patient where dspatientuid = @DsPatientUid";
            return await _dbContext.PatientRepo.Connection.QueryAsync<Core.Data.Patient>(sql, new { DsPatientUid = dsPatientUid });
        }

        /// <summary>
        /// Any id that int.TryParse rejects, such as null, "" or "12a", throws a plain Exception.
        /// For example, "42" returns all rows with ID 42, including soft-deleted ones.
        /// </summary>
        public async Task<IEnumerable<Patient>> QueryById(string id)
        {

            int intId;
            if (int.TryParse(id, out intId))
            {
                _log.Debug("PatientApi GetById [" + id + "]");
                if (!string.IsNullOrEmpty(id))
                {
                    var patients = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == intId);
                    // Count() enumerates the result here only for the log line.
                    _log.Debug(string.Format("PatientApi GetById [{0}][{1} patients found]", id, patients?.Count()));
                    return patients;
                }
                else
                {
                    _log.Debug("PatientApi GetById [" + id + "][id is empty or not in correct format]");
                    return new Core.Data.Patient[0];
                }
            }
            else
            {
                throw new Exception("Invalid ID");
            }

        }
        /// <summary>
        /// 查询获取检查数据
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<PatientExam> GetPatientExamCount(string code)
        {
            try
            {
                // COUNT(e.Code) counts only joined exam rows whose IsDeleted is null, and the
                // subquery picks the ExamUID of the latest such exam by date. If a patient has no
                // exams, the count is 0. If all of a patient's exams are deleted, the WHERE clause
                // drops every row.
                var strSql = @"SELECT 
                                p.code,
                                COUNT(e.Code) AS examCount,
                                (
                                    SELECT e2.ExamUID
                                    FROM exam e2
                                    WHERE e2.Code = p.code AND e2.IsDeleted IS NULL
                                    ORDER BY e2.date DESC
                                    LIMIT 1
                                ) AS LatestESUID
                            FROM 
                                fsconnect_patient p
                            LEFT JOIN 
                                exam e ON p.code = e.Code 
                            WHERE 
                                p.code = @Code AND e.IsDeleted IS NULL
                            GROUP BY 
                                p.code;";
                var result = await _dbContext.PatientRepo.Connection.QueryAsync<PatientExam>(strSql, new { Code = code });
                // For example, a code with 3 live exams returns examCount 3 and the latest
                // ExamUID. No row, a zero count or any error gives null.
                if (result != null && result.Any() && result.FirstOrDefault().examCount > 0)
                {
                    return result.FirstOrDefault();
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }
        #endregion

        #region IDataService<Patient>
        /// <summary>
        /// Marks the patient deleted (isdeleted=1), as the patient list and GetAll leave such rows out.
        /// </summary>
        public async Task<bool> Delete(string id)
        {
            // Returns true only when the update changed at least one row, so an unknown ID gives
            // false.
            var result = await _dbContext.PatientRepo.Connection.ExecuteAsync("update fsconnect_patient set isdeleted=1 where ID=@id", new { id = id.ToInt() });
            _log.Debug($"PatientApi Deleted [{id}][{result}]");
            return result > 0;
        }

        public Task<bool> DeleteModel(ExtendMessageData<Patient> model)
        {
            // A null model or null message data passes a null id to Delete.
            return Delete(model?.MessgaeData?.ID.ToString());
        }

        public async Task<IEnumerable<Patient>> GetAll(bool withDetails = false)
        {
            // Rows with IsDeleted false or null are kept, so soft-deleted patients are left out.
            return await _dbContext.PatientRepo.FindAllAsync(x => x.IsDeleted == false || x.IsDeleted == null);
        }

        public async Task<Patient> GetById(string id)
        {
            // Returns the first match or null. An id that is not an integer still throws from
            // QueryById.
            return (await QueryById(id))?.FirstOrDefault();
        }

        public async Task<IEnumerable<Patient>> GetByIds(IEnumerable<string> ids)
        {
            // A null id list is treated as empty, and an empty list matches no patient.
            var intIds = (ids ?? Enumerable.Empty<string>()).Select(i => i.ToInt()).ToList();
            return await _dbContext.PatientRepo.FindAllAsync(p => intIds.Contains(p.ID));
        }

        public async Task<IEnumerable<Patient>> Query(Expression<Func<Patient, bool>> query, bool withDetails = false)
        {
            // The predicate is passed on unchanged, so soft-deleted rows are included unless it
            // excludes them.
            return await _dbContext.PatientRepo.FindAllAsync(query);
        }
        #endregion
    }
}
