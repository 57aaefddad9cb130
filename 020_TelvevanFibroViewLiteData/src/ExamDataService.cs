/*
 * Stores and fetches exams with Dapper and Dapper.Contrib and keeps an IExamCache in step. Reads
 * look in the cache first, then the database, and cache what they find. Writes go to the database
 * first and refresh the cache only after they succeed. Each call opens its own connection, chosen
 * by the provider name, and Remove and AddOrUpdate are not supported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using System.Transactions;
using MySql.Data.MySqlClient;

namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// 检查信息数据服务
    /// </summary>
    public class ExamDataService : IExamDataService
    {
        string _connString;
        string _database;
        IExamCache _cache;
        /// <summary>
        /// The database name only picks the provider: "MySQL" in any case gives MySQL, and every
        /// other value gives SQL Server.
        /// </summary>
        public ExamDataService(string connectionString, IExamCache cache, string database = "SQLServer")
        {
            _database = database;            
            _cache = cache;
            _connString = connectionString;
        }

        /// <summary>
        /// Returns the number of rows changed. Both ids go to the string overload of Guard, so
        /// empty strings are rejected too. The cache is touched only when a row changed and the
        /// exam is already cached; an exam that is not cached is not loaded.
        /// </summary>
        public async Task<int> SaveToUser(string uid, string examid)
        {
            Guard.NotNull(uid, nameof(uid));
            Guard.NotNull(examid, nameof(examid));

            int result = 0;
            try
            {
                using (IDbConnection conn = GetConnection(_database))
                {
                    result = await conn.ExecuteAsync(@"update exam set referenceid = @uid  where examuid = @examid", new { uid = uid, examid = examid });
                    if (result != 0)
                    {
                        var item = await _cache.Get(examid);
                        if (item != null)
                        {
                            item.ReferenceID = uid;
                            await _cache.Set(examid, item);
                        }
                    }
                }

                return result;
            }
            catch (Exception)
            {

                throw;
            }
        }
    
        /// <summary>
        /// Inserts one exam, then caches it. If MySQL reports error 1062 (duplicate key), the exam
        /// is written with Update instead. If that update changes nothing, the exam is still
        /// returned but is not cached, and every other error is rethrown.
        /// </summary>
        public async Task<Exam> Add(Exam exam)
        {
            if (exam == null)
            {
                throw new ArgumentNullException(nameof(exam));
            }
            try
            {
                using (IDbConnection conn = GetConnection(_database))
                {                    
                    await conn.InsertAsync(exam);
                }

                await _cache.Set(exam.ExamUID, exam);
            }
            catch (MySqlException mex)
            {
                // defend duplicated entry for concurrence
                if (mex.Number == 1062)
                {
                    if (await Update(exam))
                    {
                        await _cache.Set(exam.ExamUID, exam);
                        return exam;
                    }
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return exam;
        }

        /// <summary>
        /// Inserts the whole batch through Dapper.Contrib and caches each exam only after the
        /// insert returns. The sequence is enumerated more than once, and a null argument reports
        /// the name "exam".
        /// </summary>
        public async Task<IEnumerable<Exam>> Add(IEnumerable<Exam> exams)
        {
            if (exams == null)
            {
                throw new ArgumentNullException("exam");
            }
            try
            {
                using (IDbConnection conn = GetConnection(_database))
                {
                    await conn.InsertAsync(exams);
                    await AddExamsToCache(exams);
                }
                return exams;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task AddExamsToCache(IEnumerable<Exam> exams)
        {
            foreach (var exam in exams)
            {
                await _cache.Set(exam.ExamUID, exam);
            }
        }

        /// <summary>
        /// Reads the full table straight from the database; the cache is neither read nor filled.
        /// </summary>
        public async Task<IEnumerable<Exam>> GetAll()
        {
            try
            {
                using (IDbConnection conn = GetConnection(_database))
                {                
                    return await conn.GetAllAsync<Exam>();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A null or empty id throws. A cache hit skips the database, and a database hit is cached
        /// under its ExamUID. When neither finds the exam, the result is null.
        /// </summary>
        public async Task<Exam> GetById(string examid)
        {
            if (string.IsNullOrEmpty(examid))
            {
                throw new ArgumentNullException(nameof(examid));
            }

            try
            {
                var cached = await _cache.Get(examid);
                if (cached != null)
                {
                    return cached;
                }

                using (IDbConnection conn = GetConnection(_database))
                {
                    var exam = await conn.GetAsync<Exam>(examid);
                    if (exam != null)
                    {
                        await _cache.Set(exam.ExamUID, exam);
                    }
                    
                    return exam;
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        public async Task<Exam> Get(string key)
        {
            return await GetById(key);
        }

        /// <summary>
        /// Results are ordered by examuid in descending string order and are not cached. A null or
        /// empty uid throws with the parameter name "key".
        /// </summary>
        public async Task<IEnumerable<Exam>> GetByUser(string uid)
        {
            if (string.IsNullOrEmpty(uid))
            {
                throw new ArgumentNullException("key");
            }

            try
            {
                using (IDbConnection conn = GetConnection(_database))
                {
                    return await conn.QueryAsync<Exam>(@"select * from exam where referenceid = @uid order by examuid desc",new { uid = uid});
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Task<bool> Remove(string key)
        {            
            throw new NotSupportedException();
        }

        /// <summary>
        /// UpdateAsync reports true only when a row was changed, and the cache is refreshed only in
        /// that case. An update that matches no row leaves the cache as it was.
        /// </summary>
        public async Task<bool> Update(Exam exam)
        {
            using (IDbConnection conn = GetConnection(_database))
            {
                var updated = await conn.UpdateAsync(exam);
                if (updated)
                {
                    await _cache.Set(exam.ExamUID, exam);
                }
                return updated;
            }
        }

        /// <summary>
        /// Applies the same provider and fallback rule as DBDataSource.GetConnection.
        /// </summary>
        private IDbConnection GetConnection(string database)
        {
            switch (database?.ToUpper())
            {
                case "MYSQL":
                    return new MySqlConnection(_connString ?? "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;");
                case "SQLSERVER":
                    return new SqlConnection(_connString ?? "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;");
                default:
                    return new SqlConnection(_connString ?? "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;");
            }
        }

        public Task<Exam> AddOrUpdate(Exam exam)
        {
            throw new NotSupportedException();
        }
    }
}
