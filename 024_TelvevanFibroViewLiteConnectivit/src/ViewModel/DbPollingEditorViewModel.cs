/*
 * Backs an editor for a database polling source: the user sets a connection string, a provider
 * from the DbType enum, a SQL script and an interval. Each of these setters raises a change
 * notification on every assignment. Two commands run RunSqlTask checks on a background task, with
 * IsBusy set true first and cleared in a finally block. One tests the connection; the other
 * confirms the task can run, then runs the script and reports how many records came back. CanSave
 * is a separate gate that rejects a script without the ExternalId text and shows an error
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Tasks.DB;
using Telerik.Windows.Data;
using Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class DbPollingEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// The leading space is part of the search text, so CanSave accepts "SELECT Id AS
        /// ExternalId" but rejects "SELECT Id,ExternalId", where no space comes before the word.
        /// </summary>
        protected const string CONST_EXTERNALID = " ExternalId";

        private string _connectionString;
        private DbType _dbProvider;
        private string _sqlScript;
        private int _interval;
        private ICommand _testConnectionCommand;
        private ICommand _testScriptCommand;
        private IEnumerable<EnumMemberViewModel> _availableDbProviders;
        private IConnectivityService _connectivityService;

        public DbPollingEditorViewModel(IServiceContainer container)
            : base(container)
        {
            _connectivityService = container.Resolve<IConnectivityService>();
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                RaisePropertyChanged(nameof(ConnectionString));
            }
        }

        /// <summary>
        /// Built from the DbType members on first read and cached in the field, so every later read
        /// returns the same sequence to the bound list.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableDbProviders => _availableDbProviders
            ?? (_availableDbProviders = EnumDataSource.FromType<DbType>());

        public DbType DbProvider
        {
            get { return _dbProvider; }
            set
            {
                _dbProvider = value;
                RaisePropertyChanged(nameof(DbProvider));
            }
        }

        internal bool CanSave()
        {
            // A null script makes the ?. expression null, and comparing with != true treats null
            // like false, so an empty editor fails the check rather than throwing.
            if (SqlScript?.Contains(CONST_EXTERNALID) != true)
            {
                // The message names the column without the leading space that the search requires.
                ShowNotification(NotificationType.Error, string.Format(Resources.Connectivity_Message_ColumnIsRequired, "ExternalId"));
                return false;
            }

            return true;
        }

        public string SqlScript
        {
            get { return _sqlScript; }
            set
            {
                _sqlScript = value;
                RaisePropertyChanged(nameof(SqlScript));
            }
        }

        public ICommand TestConnectionCommand
        {
            // Created on first read and kept, so a bound button always gets the same command
            // instance.
            get { return _testConnectionCommand ?? (_testConnectionCommand = new RelayCommand(TestConnection)); }
        }

        public ICommand TestScriptCommand
        {
            get { return _testScriptCommand ?? (_testScriptCommand = new RelayCommand(TestScript)); }
        }

        public int Interval
        {
            get => _interval;
            set
            {
                _interval = value;
                RaisePropertyChanged(nameof(Interval));
            }
        }

        /// <summary>
        /// Uses ConnectionString and DbProvider as they stand when the background task reads them;
        /// SqlScript plays no part in this test.
        /// </summary>
        protected virtual void TestConnection()
        {
            this.IsBusy = true;
            Task.Run(() =>
            {
                try
                {
                var runsqlTask = new RunSqlTask(ConnectionString, DbProvider);
                var result = new TaskResult();
                // The outcome comes back two ways: the returned flag and any errors written into
                // result through the ref parameter.
                var connected = runsqlTask.TestConnectivity(ref result);
                if (result.ContainsError())
                {
                    ShowMessage(result.GetFirstErrorMessage());
                }

                // Shown even after an error message, so a failed test gives two messages: the
                // first error, then the flag, e.g. "Connection is connected: False".
                ShowMessage($"Connection is connected: {connected}");
                }
                finally
                {
                    // Set in a finally block, so an exception in the test still clears IsBusy.
                    IsBusy = false;
                }
            }).Forget(_log);
        }

        protected virtual void TestScript()
        {
            IsBusy = true;
            Task.Run(() =>
            {
                try
                {
                    var runsqlTask = new RunSqlTask(ConnectionString, DbProvider);
                    // CanExecute is checked before the script is assigned, so a provider or
                    // connection problem is reported without running any SQL.
                    var result = runsqlTask.CanExecute();
                    if (result.IsSuccess)
                    {
                        runsqlTask.SqlScript = SqlScript;
                        var r = runsqlTask.Execute();
                        if (r.IsSuccess)
                        {
                            // Data is counted only if it is an IEnumerable<object>; otherwise
                            // count stays null and the message reads "got  records." with nothing
                            // between the words.
                            var count = (r.Data as IEnumerable<object>)?.Count();
                            ShowMessage($"test sql script success. got {count} records.");
                        }
                        else
                        {
                            ShowMessage("test sql script failed. error:" + r.GetFirstErrorMessage());
                        }
                    }
                    else
                    {
                        ShowMessage("test sql script failed. error:" + result.GetFirstErrorMessage());
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    IsBusy = false;
                }

            }).Forget(_log);
        }
    }
}
