/*
 * Wraps the generic Cache<Exam> and passes every get and set straight to the base class. The
 * synchronous set is the only one that also writes a debug log entry.
 */
using Telvevan.Core;
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Data.SqlClient;
using Dapper;
using log4net;
using System.Transactions;

namespace Telvevan.FibroViewLite.Data
{
    public class ExamCache : Cache<Exam>, IExamCache
    {
        private ILog _log;
        /// <summary>
        /// The clean interval defaults to 60*10*1000 = 600000. The expiry policy factory,
        /// missing-item callback and timeout are handed to the base unchanged.
        /// </summary>
        public ExamCache(ExpirePolicyFactory expirePolicyFac, ILog log, CacheItemMissingCallback itemMissingCallback = null, TimeSpan? callbackTimeout = null, int cleanTaksInterval = 60*10*1000) : base(expirePolicyFac, itemMissingCallback, callbackTimeout, cleanTaksInterval)
        {
            _log = log;
        }

        public async override Task<Exam> Get(string id)
        {
            return await base.Get(id);
        }

        public override Exam GetSync(string id)
        {
            return base.GetSync(id);
        }

        /// <summary>
        /// Unlike SetSync, this async path writes no log entry.
        /// </summary>
        public async override Task Set(string id, Exam exam)
        {
            await base.Set(id, exam);            
        }

        public override void SetSync(string id, Exam exam)
        {
            base.SetSync(id, exam);
            _log.Debug($"Exam {id} is added or updated in cache");
        }
    }
}
