/*
 * Dapper-backed patient store. Each method opens its own connection through GetConnection, runs
 * one query or Dapper.Contrib call, and disposes the connection before returning. Writes funnel
 * through InsertOrUpdate, which inserts inside a transaction when the patient ID is 0 and updates
 * otherwise; Add and Update(Patient) both delegate to it. Criteria queries append the criteria
 * fragment after WHERE and bind the values that SearchCriteria.GetParameter supplies.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// # 患者数据管理
    /// </summary>
    public class PatientDBContext : DBContext<Telvevan.Core.Data.Patient>, IPatientService
    {
        /// <summary>
        /// Base select used by GetByCode; the criteria query writes the same text inline.
        /// </summary>
        const string SELECT_PATIENT = "SELECT * FROM patient";
        const string SELECT_REPORTS_BY_PATIENT = "select * From ExamInfo";

        /// <summary>
        /// Both arguments go straight to the DBContext base.
        /// </summary>
        public PatientDBContext(string connectionString, string db) :
            base(connectionString, db)
        {
        }

        /// <summary>
        /// 根据patientid, 获取患者
        /// </summary>
        public async Task<Core.Data.Patient> GetById(int id)
        {
            // Dapper.Contrib's GetAsync looks the row up by its key and yields null when nothing
            // matches.
            using (var conn = GetConnection())
            {
                return await conn.GetAsync<Core.Data.Patient>(id);
            }
        }

        /// <summary>
        /// 根据referenceCode, 获取患者
        /// </summary>
        public async Task<Core.Data.Patient> GetByCode(string code)
        {
            using (var conn = GetConnection())
            {
                // Returns the first patient whose referencecode equals code, or null when none
                // does. The value is bound as @code rather than concatenated into the SQL.
                return await conn.QueryFirstOrDefaultAsync<Core.Data.Patient>(SELECT_PATIENT + " where referencecode = @code", new { code });
            }
        }

        /// <summary>
        /// Reads "id" from the request and wraps the single result in a one-element array, so an
        /// unknown id gives an array holding one null rather than an empty sequence.
        /// </summary>
        public override async Task<IEnumerable<Core.Data.Patient>> Get(Request request)
        {
            var pid = request.GetIntValue("id");

            using (var conn = GetConnection())
            {
                var patient = await conn.GetAsync<Core.Data.Patient>(pid);
                return new Core.Data.Patient[] { patient };
            }
        }

        /// <summary>
        /// #### 添加或修改患者
        /// * 如果存在患者ID,执行修改操作
        /// * 如果不存在患者ID，执行增加操作
        /// </summary>
        /// <returns>新增或者更新后的患者ID</returns>
        public async Task<int> InsertOrUpdate(Telvevan.Core.Data.Patient patient)
        {
            // Stays -1 only when updating an existing patient reports that no row changed; every
            // other path returns earlier or throws.
            int result = -1;

            try
            {
                // ID 0 marks a new patient, and any other value is treated as an existing row.
                // Example: ID 0 inserts and returns the database-assigned key, while ID 12 updates
                // and returns 12 on success.
                if (patient.ID == 0)
                {
                    using (var conn = GetConnection())
                    {
                        int id = 0;
                        // Runs the insert in a transaction, so a failure is rolled back before the
                        // exception propagates to the caller.
                        using (var transaction = conn.BeginTransaction())
                        {
                            try
                            {
                                // InsertAsync returns the generated key, which becomes the
                                // method's result.
                                id = await transaction.Connection.InsertAsync(patient, transaction);
                                transaction.Commit();
                            }
                            catch (Exception e)
                            {
                                transaction.Rollback();
                                throw;
                            }
                        }

                        return id;
                    }
                }

                using (var conn = GetConnection())
                {
                    if (await conn.UpdateAsync(patient))
                    {
                        // On a successful update the caller's own ID is returned.
                        return Convert.ToInt32(patient.ID);
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return result;
        }

        public override async Task<bool> Update(IEnumerable<Core.Data.Patient> entities)
        {
            using (var conn = GetConnection())
            {
                // Dapper.Contrib updates each entity by its key and returns whether any row was
                // updated.
                return await conn.UpdateAsync(entities);
            }
        }

        public IEnumerable<Core.Data.Patient> GetAllNotAsync()
        {
            throw new NotImplementedException();
        }

        public async Task<Core.Data.Patient> Add(Core.Data.Patient patient)
        {
            // Returns a clone carrying the ID from InsertOrUpdate: the new key on insert, the same
            // ID after a successful update, or -1 when an update changes nothing.
            var result = (Core.Data.Patient)patient.Clone();
            result.ID = await InsertOrUpdate(patient);
            return result;
        }

        public async Task<IEnumerable<Core.Data.Patient>> Add(IEnumerable<Core.Data.Patient> patients)
        {
            var result = new List<Core.Data.Patient>();
            // Patients are added one at a time, awaiting each, so the result keeps input order. An
            // exception stops the loop, and inserts already made stay committed because each one
            // commits its own transaction.
            foreach (var p in patients)
            {
                result.Add(await Add(p));
            }

            return result;
        }

        public Task<IEnumerable<Core.Data.Patient>> GetAll()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// <see cref="IDataService{T}.Get(string)"/>.
        /// </summary>
        public async Task<Core.Data.Patient> Get(string key)
        {
            // int.Parse throws for a null or non-numeric key instead of returning null.
            return await GetById(int.Parse(key));
        }

        public async Task<bool> Update(Core.Data.Patient patient)
        {
            // Because InsertOrUpdate inserts when ID is 0, calling this on a new patient adds it.
            // Any positive id counts as success, so the -1 update case gives false.
            var id = await InsertOrUpdate(patient);
            return id > 0;
        }

        public Task<bool> Remove(string key)
        {
            throw new NotImplementedException();
        }

        public async Task<bool> RemoveById(int id)
        {
            using (var conn = GetConnection())
            {
                // Deletes by key using a patient instance that carries only the ID, and returns
                // whether a row was deleted.
                return await conn.DeleteAsync(new Core.Data.Patient() { ID = id });
            }
        }

        public Core.Data.Patient GetNotAsync(string id)
        {
            using (var conn = GetConnection())
            {
                // Synchronous Dapper.Contrib Get, passing the string id through as the key value.
                return conn.Get<Core.Data.Patient>(id);
            }
        }

        /// <summary>
        /// #### 指定获取指定条件的患者
        /// </summary>
        public async Task<IEnumerable<Core.Data.Patient>> Get(ISqlCriteria criteria)
        {
            using (var conn = GetConnection())
            {
                // An empty fragment leaves the query unfiltered; otherwise it gets a WHERE prefix.
                // Example: "name = @name" becomes "SELECT * FROM patient  WHERE name = @name".
                var sql = criteria.GetSql();
                if (!string.IsNullOrEmpty(sql))
                {
                    sql = " WHERE " + sql;
                }

                // Values come from SearchCriteria.GetParameter, and the fragment refers to them by
                // name.
                return await conn.QueryAsync<Core.Data.Patient>("SELECT * FROM patient " + sql, SearchCriteria.GetParameter(criteria));
            }
        }

        public async Task<IEnumerable<ExamInfo>> GetExamReportsByPatient(ISqlCriteria criteria)
        {
            using (var conn = GetConnection())
            {
                // Same WHERE handling as the patient query, but run against the ExamInfo table.
                var sql = criteria.GetSql();
                if (!string.IsNullOrEmpty(sql))
                {
                    sql = " WHERE " + sql;
                }

                return await conn.QueryAsync<ExamInfo>("select * From ExamInfo " + sql, SearchCriteria.GetParameter(criteria));
            }
        }
    }
}
