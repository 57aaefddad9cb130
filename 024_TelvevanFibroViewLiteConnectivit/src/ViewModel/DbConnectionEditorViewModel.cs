/*
 * Backs the database connection editor. It offers cached enum lists for script type, polling type,
 * DbType and parameter direction, and holds the script, stored-procedure and polling values the
 * view binds to. Two commands let the user edit a grid of stored-procedure arguments. TestScript
 * picks one of two private tests from SelectedDbScriptType. Each test builds a RunSqlTask from the
 * connection string and provider held by the base class, checks CanExecute first, and only then
 * copies the editor's values onto the task and runs it. Both tests run off the calling thread,
 * keep IsBusy set while they work and report the outcome through ShowMessage.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    /// <summary>
    /// 数据库连接编辑器的 viewmodel
    /// </summary>
    public class DbConnectionEditorViewModel : DbPollingEditorViewModel
    {
        private DbScriptType _selectedDbScriptType;
        private IEnumerable<EnumMemberViewModel> _availableDbScriptTypes;
        private IEnumerable<EnumMemberViewModel> _availableSqlDbTypes;
        private IEnumerable<EnumMemberViewModel> _availableParameterDirections;
        private IEnumerable<EnumMemberViewModel> _availablePollingTypes;
        private string _storedProcedureName;
        /// <summary>
        /// Backing list for the argument grid; it stays null until first read, when the getter
        /// creates an empty collection.
        /// </summary>
        private ObservableItemCollection<StoredProcedureArgument> _storedProcedureArguments;
        private string _storedProcedureExecuteValidateExpression;
        private ICommand _addArgumentCommand;
        private ICommand _removeArgumentCommand;
        private PollingType _selectedPollingType;
        private string _quartzExpression;

        public DbConnectionEditorViewModel(IServiceContainer container) : base(container)
        {

        }

        /// <summary>
        /// Each Available* list is built on first read and cached in its field, so later reads
        /// return the same instance to the bound control.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableDbScriptTypes
        {
            get { return _availableDbScriptTypes ?? (_availableDbScriptTypes = EnumDataSource.FromType<DbScriptType>()); }
        }

        public IEnumerable<EnumMemberViewModel> AvailablePollingTypes
        {
            get { return _availablePollingTypes ?? (_availablePollingTypes = EnumDataSource.FromType<PollingType>()); }
        }

        public DbScriptType SelectedDbScriptType
        {
            get => _selectedDbScriptType;
            set
            {
                _selectedDbScriptType = value;
                RaisePropertyChanged(nameof(SelectedDbScriptType));
            }
        }

        public PollingType SelectedPollingType
        {
            get => _selectedPollingType;
            set
            {
                _selectedPollingType = value;
                RaisePropertyChanged(nameof(SelectedPollingType));
            }
        }

        public string QuartzExpression
        {
            get => _quartzExpression;
            set
            {
                _quartzExpression = value;

                RaisePropertyChanged(nameof(QuartzExpression));
            }
        }

        public IEnumerable<EnumMemberViewModel> AvailableSqlDbTypes
        {
            // Offers every System.Data.DbType value, the same enum that AddArgument uses for a new
            // argument's ArgumentType.
            get { return _availableSqlDbTypes ?? (_availableSqlDbTypes = EnumDataSource.FromType<DbType>()); }

        }

        public IEnumerable<EnumMemberViewModel> AvailableParameterDirections
        {
            get { return _availableParameterDirections ?? (_availableParameterDirections = EnumDataSource.FromType<ParameterDirection>()); }
        }

        public string StoredProcedureName
        {
            get => _storedProcedureName;
            set
            {
                _storedProcedureName = value;
                RaisePropertyChanged(nameof(StoredProcedureName));
            }
        }


        public ObservableItemCollection<StoredProcedureArgument> StoredProcedureArguments
        {
            // The getter never returns null: if the field is null, including after the setter was
            // given null, a new empty collection is created and kept, so AddArgument always has a
            // collection to add to.
            get => _storedProcedureArguments ?? (_storedProcedureArguments = new ObservableItemCollection<StoredProcedureArgument>());
            set
            {
                _storedProcedureArguments = value;
                RaisePropertyChanged(nameof(StoredProcedureArguments));
            }
        }

        public string StoredProcedureExecuteValidateExpression
        {
            get => _storedProcedureExecuteValidateExpression;
            set
            {
                _storedProcedureExecuteValidateExpression = value;
                RaisePropertyChanged(nameof(StoredProcedureExecuteValidateExpression));
            }
        }

        public ICommand AddArgumentCommand
        {
            // Each command is created once, on first read; RemoveArgumentCommand receives the row
            // to remove as its command parameter.
            get { return _addArgumentCommand ?? (_addArgumentCommand = new RelayCommand(AddArgument)); }
        }

        public ICommand RemoveArgumentCommand
        {
            get { return _removeArgumentCommand ?? (_removeArgumentCommand = new RelayCommand<StoredProcedureArgument>(RemoveArgument)); }
        }

        public bool IsInbound { get; set; }



        /// <summary>
        /// Appends a blank row for the user to fill in: empty name and mapping, DbType.String, no
        /// length and ParameterDirection.Input, so a new argument starts as an input string
        /// parameter.
        /// </summary>
        private void AddArgument()
        {
            var arg = new StoredProcedureArgument()
            {
                ArgumentName = string.Empty,
                ArgumentType = DbType.String,
                ArgumentLength = null,
                ArgumentMapping = string.Empty,
                ParameterDirection = ParameterDirection.Input
            };

            this.StoredProcedureArguments.Add(arg);
        }

        private void RemoveArgument(StoredProcedureArgument argument)
        {
            // A null argument, for example when the command fires with no row selected, is
            // ignored.
            if (argument != null && this.StoredProcedureArguments != null)
            {
                this.StoredProcedureArguments.Remove(argument);
            }
        }

        protected override void TestConnection()
        {
            base.TestConnection();
           
        }

        /// <summary>
        /// Only SqlQuery and StoredProcedure lead to a test; any other value of
        /// SelectedDbScriptType does nothing.
        /// </summary>
        protected override void TestScript()
        {
            switch (SelectedDbScriptType)
            {
                case DbScriptType.SqlQuery:
                    TestSqlQuery();
                    break;
                case DbScriptType.StoredProcedure:
                    TestStoredProcedure();
                    break;
            }
        }

        private void TestSqlQuery()
        {
            // IsBusy is raised on the calling thread before the work starts and cleared in the
            // finally block on the worker thread, so it drops whether the test succeeds, reports a
            // failure or throws.
            this.IsBusy = true;
            // The work is handed to Forget with _log instead of being awaited, so the command
            // returns at once and the result reaches the user only through ShowMessage.
            Task.Run(() =>
            {
                try
                {
                    var task = new RunSqlTask(this.ConnectionString, this.DbProvider);
                    // CanExecute is checked before any script settings are copied; if it fails,
                    // its first error is shown and the script is never run.
                    var sqlCheckResult = task.CanExecute();
                    if (sqlCheckResult.IsSuccess)
                    {
                        // The script type is forced to SqlQuery whatever SelectedDbScriptType
                        // holds, and an empty parameter dictionary is passed, so the query runs
                        // with no bound values.
                        task.DbScriptType = DbScriptType.SqlQuery;
                        task.SqlScript = this.SqlScript;
                        task.SqlParameters = new Dictionary<string, object>();
                        task.StoredProcedureArguments = this.StoredProcedureArguments;

                        var scriptTest = task.Execute();
                        if (scriptTest.IsSuccess)
                        {
                            // Rows are counted only when Data is an IEnumerable<object>. For
                            // example, five returned rows give "got 5 records."; any other Data
                            // makes count null, and the message then shows nothing where the
                            // number would be.
                            var test = scriptTest.Data as IEnumerable<object>;
                            var count = test?.Count();
                            ShowMessage($"test sql script success. got {count} records.");
                        }
                        else
                        {
                            ShowMessage("test sql script failed. error:" + scriptTest.GetFirstErrorMessage());
                        }

                    }
                    else
                    {
                        ShowMessage("test sql script failed. error:" + sqlCheckResult.GetFirstErrorMessage());
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    this.IsBusy = false;
                }
            }).Forget(_log);
        }

        private void TestStoredProcedure()
        {
            this.IsBusy = true;
            Task.Run(() =>
            {
                try
                {
                    var task = new RunSqlTask(this.ConnectionString, this.DbProvider);
                    var sqlCheckResult = task.CanExecute();
                    if (sqlCheckResult.IsSuccess)
                    {
                        // Unlike TestSqlQuery, the script type comes from SelectedDbScriptType,
                        // which is StoredProcedure when reached through TestScript. The procedure
                        // name, arguments and validate expression are passed on as well.
                        task.DbScriptType = this.SelectedDbScriptType;
                        task.SqlScript = this.SqlScript;
                        task.SqlParameters = new Dictionary<string, object>();
                        task.StoredProcedureName = this.StoredProcedureName;
                        task.StoredProcedureArguments = this.StoredProcedureArguments;
                        task.StoredProcedureExecuteValidateExpression = this.StoredProcedureExecuteValidateExpression;

                        var scriptTest = task.Execute();
                        if (scriptTest.IsSuccess)
                        {
                            var test = scriptTest.Data as IEnumerable<object>;
                            test?.Count();
                            // Success depends only on Execute reporting success; no row count is
                            // put in the message.
                            ShowMessage($"test stored procedure success.");
                        }
                        else
                        {
                            ShowMessage("test stored procedure failed. error:" + scriptTest.GetFirstErrorMessage());
                        }

                    }
                    else
                    {
                        ShowMessage("test stored procedure failed. error:" + sqlCheckResult.GetFirstErrorMessage());
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    this.IsBusy = false;
                }

            }).Forget(_log);
        }
    }

}
