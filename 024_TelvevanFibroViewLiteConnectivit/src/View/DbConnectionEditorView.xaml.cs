/*
 * Edits a database connection setting held as a serialized string. OnSetContentString deserializes
 * a DbConnectionSetting and copies it field by field into the view model given to the constructor.
 * OnGetContentString builds a new setting from that view model's current values and serializes it
 * back. Both methods rely on the view model the constructor stores.
 */
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telvevan.FibroViewLite.Connectivity.Model;
using System.Windows;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for DbConnectionEditorView.xaml
    /// </summary>
    public partial class DbConnectionEditorView : EditorView, IView
    {
        /// <summary>
        /// Assigned once in the constructor; both content methods read and write through it.
        /// </summary>
        private DbConnectionEditorViewModel _vm;

        /// <summary>
        /// Initializes a new instance of the <see cref="DbConnectionEditorView"/> class.
        /// </summary>
        public DbConnectionEditorView(DbConnectionEditorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        internal override object OnSetContentString(string obj)
        {
            // If deserialization yields null, a default setting is used instead, so every
            // view-model field is overwritten with defaults rather than keeping values from
            // earlier content.
            var settings = Deserialize<DbConnectionSetting>(obj) ?? new DbConnectionSetting();
            if (settings != null)
            {
                _vm.SqlScript = settings.SqlScript;
                _vm.ConnectionString = settings.ConnectionString;
                _vm.DbProvider = settings.DbProvider;
                _vm.StoredProcedureName = settings.StoredProcedureName;
                _vm.SelectedDbScriptType = settings.DbScriptType;
                _vm.StoredProcedureArguments = settings.StoredProcedureArguments;
                _vm.StoredProcedureExecuteValidateExpression = settings.StoredProcedureExecuteValidateExpression;
                _vm.Interval = settings.Interval;
                // The direction comes from the editor base class, not from the stored setting, and
                // OnGetContentString does not write it back.
                _vm.IsInbound = IsInbound;

                _vm.SelectedPollingType = settings.PollingType;
                _vm.QuartzExpression = settings.QuartzExpression;
            }

            // The filled view model is handed back as the editor's content object.
            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // Carries the same ten fields that OnSetContentString reads, leaving out
                // IsInbound.
                var settings = new DbConnectionSetting
                {
                    SqlScript = _vm.SqlScript,
                    ConnectionString = _vm.ConnectionString,
                    DbProvider = _vm.DbProvider,
                    Interval = _vm.Interval,
                    DbScriptType = _vm.SelectedDbScriptType,
                    StoredProcedureName = _vm.StoredProcedureName,
                    StoredProcedureArguments = _vm.StoredProcedureArguments,
                    StoredProcedureExecuteValidateExpression = _vm.StoredProcedureExecuteValidateExpression,
                    PollingType = _vm.SelectedPollingType,
                    QuartzExpression = _vm.QuartzExpression,
                };

                return Serialize(settings);
            }
            // Reached only when no view model is held.
            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only signals the save; the setting text itself is produced by OnGetContentString.
            RaiseOnSaved();
        }
    }
}
