/*
 * Edits a database polling setting held in the injected view model (SQL script, connection string,
 * provider, interval). OnSetContentString copies a deserialized DbConnectionSetting into it,
 * OnGetContentString serializes a new one built from it, and saving is gated by the view model.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// DbPollingEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class DbPollingEditorView : EditorView, IView
    {
        private DbPollingEditorViewModel _vm;

        public DbPollingEditorView(DbPollingEditorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            // Init gets this view after InitializeComponent, so the XAML-built controls already
            // exist when the view model attaches.
            _vm.Init(this);
        }

        internal override object OnSetContentString(string content)
        {
            // A null result from Deserialize becomes an empty DbConnectionSetting, so all four
            // view model fields are overwritten with its defaults.
            var setting = Deserialize<DbConnectionSetting>(content) ?? new DbConnectionSetting();

            if (setting != null)
            {
                _vm.SqlScript = setting.SqlScript;
                _vm.ConnectionString = setting.ConnectionString;
                _vm.DbProvider = setting.DbProvider;
                _vm.Interval = setting.Interval;
            }

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                var setting = new DbConnectionSetting
                {
                    SqlScript = _vm.SqlScript,
                    ConnectionString = _vm.ConnectionString,
                    DbProvider = _vm.DbProvider,
                    Interval = _vm.Interval
                };

                return this.Serialize(setting);
            }

            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // When CanSave returns false, no saved event is raised.
            if (_vm.CanSave())
            {
                RaiseOnSaved();
            }
        }
    }
}
