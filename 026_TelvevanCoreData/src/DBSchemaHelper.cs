/*
 * Drives creation and versioned upgrade of a database schema, leaving the concrete steps to
 * subclasses. OnInit reads the stored version and an initialized flag, and calls OnCreate for a
 * database that is neither. It then calls OnUpgrade once per version step up to the target given
 * to the constructor, recording each successful step with SetDbVersion. The two
 * ExecuteInTransaction helpers give subclasses a fresh IDBProvider connection inside a transaction
 * that commits on success and rolls back on an exception. Errors in both paths are logged and not
 * rethrown.
 */
using Telvevan.Core;
using Telvevan.Core.Logging;
using System;
using System.Data;

namespace Telvevan.Core.Data
{
    public abstract class DbSchemaHelper
    {
        protected ILogger _log { get; } = new ESLogger(log4net.LogManager.GetLogger(nameof(DbSchemaHelper)));
        /// <summary>
        /// dbVersion is the target schema version OnInit upgrades toward, while the stored version
        /// comes from GetDbVersion.
        /// </summary>
        public DbSchemaHelper(IDBProvider dbProvider, int dbVersion)
        {
            DBProvider = dbProvider;
            DBVersion = dbVersion;
        }

        protected int DBVersion { get; }

        protected IDBProvider DBProvider { get; }

        protected abstract int GetDbVersion();

        protected abstract int SetDbVersion(int version);

        protected abstract bool IsInitialized();

        protected abstract bool OnCreate();

        protected abstract bool OnUpgrade(int oldVersion, int newVersion);

        public void OnInit()
        {
            try
            {
                // A stored version of 0 alone does not trigger creation; IsInitialized must also
                // report false. An initialized database still at version 0 therefore goes straight
                // to the upgrade loop.
                int oldVersion = GetDbVersion();
                bool hasinitialized = IsInitialized();
                if (oldVersion == 0
                    && !hasinitialized)
                {
                    // If OnCreate returns false, nothing is recorded and oldVersion is still 0.
                    // The upgrade loop below still begins with step 0→1.
                    if (OnCreate())
                    {
                        SetDbVersion(0);
                        oldVersion = 0;
                    }
                }

                // When the stored version equals the target, nothing runs. A stored version above
                // the target also runs no step, because the loop condition fails at once.
                if (oldVersion != DBVersion)
                {
                    // Steps run in order, for example 0→1, 1→2, 2→3 for DBVersion 3. A step that
                    // returns false does not record its version, and the loop stops there so later
                    // steps do not run.
                    for (int v = oldVersion; v < DBVersion; v++)
                    {
                        if (OnUpgrade(v, v + 1))
                        {
                            SetDbVersion(v + 1);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the abstract steps is logged and swallowed, so OnInit returns
                // normally. Versions recorded before the failing step stay recorded.
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Opens a new connection, begins a transaction and passes the connection to operation;
        /// when it returns, the transaction commits and the method returns true. A null operation
        /// commits an empty transaction and still returns true.
        /// </summary>
        protected bool ExecuteInTransaction(Action<IDbConnection> operation)
        {
            try
            {
                var result = false;
                using (var connection = DBProvider.CreateConnection())
                {
                    connection.Open();
                    using (var trans = connection.BeginTransaction())
                    {
                        try
                        {
                            if (operation != null)
                                operation(connection);
                            trans.Commit();
                            result = true;
                        }
                        catch
                        {
                            // Rolling back before rethrowing undoes partial work. The rethrown
                            // exception reaches the outer catch, which logs it and returns false.
                            trans.Rollback();
                            throw;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same flow as the overload above, but also hands the open transaction to operation, so
        /// the commands it runs can be attached to that transaction explicitly.
        /// </summary>
        protected bool ExecuteInTransaction(Action<IDbConnection, IDbTransaction> operation)
        {
            try
            {
                var result = false;
                using (var connection = DBProvider.CreateConnection())
                {
                    connection.Open();
                    using (var trans = connection.BeginTransaction())
                    {
                        try
                        {
                            if (operation != null)
                                operation(connection, trans);
                            trans.Commit();
                            result = true;
                        }
                        catch
                        {
                            trans.Rollback();
                            throw;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }
        }
    }  
}
