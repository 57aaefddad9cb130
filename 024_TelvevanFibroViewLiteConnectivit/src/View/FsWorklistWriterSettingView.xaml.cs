/*
 * Edits a file-system worklist writer setting through its view model. OnSetContentString
 * deserializes stored text and copies each field into the view model, OnGetContentString builds a
 * fresh setting from the view model and serializes it, and saving is gated on CanSave.
 */
using Telvevan.Core.Presentation;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for FsWorklistWriterSettingView.xaml
    /// </summary>
    public partial class FsWorklistWriterSettingView : EditorView
    {
        private FsWorklistWriterSettingViewModel _vm;

        public FsWorklistWriterSettingView(FsWorklistWriterSettingViewModel vm)
        {
            InitializeComponent();

            _vm = vm;
            _vm.Init(this);
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The saved event is raised only when the view model accepts the current values;
            // otherwise the click has no effect here.
            if (_vm.CanSave())
                RaiseOnSaved();
        }

        internal override object OnSetContentString(string content)
        {
            var setting = this.Deserialize<FsWorklistWriterSetting>(content) ?? new FsWorklistWriterSetting();
            if (setting != null)
            {
                _vm.PatientUpdateType = setting.PatientUpdateType;
                _vm.WorklistUpdateType = setting.WorklistUpdateType;
                _vm.DateTimeFormat = setting.DateTimeFormat;
                // Stored text without field mappings falls back to the view model's generated
                // default mapping, so the editor still has a mapping list to show.
                _vm.KeyMappings = setting.FieldMappings ?? _vm.GenerateDefaultMapping();
            }

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                FsWorklistWriterSetting setting = new FsWorklistWriterSetting()
                {
                    PatientUpdateType = _vm.PatientUpdateType,
                    WorklistUpdateType = _vm.WorklistUpdateType,
                    DateTimeFormat = _vm.DateTimeFormat,
                    FieldMappings = _vm.KeyMappings,
                };
                return this.Serialize(setting);
            }

            return null;
        }
    }
}
