using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Listeners;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for ShareFolderPickupEditorView.xaml
    /// </summary>
    public partial class FolderPickupEditorView : EditorView, IView
    {
        private FolderPickupEditorViewModel _vm;

        public FolderPickupEditorView(FolderPickupEditorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        internal override object OnSetContentString(string obj)
        {
            // A missing or unreadable stored text becomes a default listener setting.
            var setting = this.Deserialize<FileSystemListenerSetting>(obj) ?? new FileSystemListenerSetting();

            // The view model holds the setting object itself, so edits go straight into it.
            _vm.Setting = setting;

            // Setting raises no change notice, so the data context is set again to point the
            // Setting.* bindings at the new object.
            DataContext = null;
            DataContext = _vm;

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // The whole setting object is serialized as it is, with no field-by-field copy as
                // the other editors do.
                return this.Serialize(_vm.Setting);
            }

            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            RaiseOnSaved();
        }
    }
}
