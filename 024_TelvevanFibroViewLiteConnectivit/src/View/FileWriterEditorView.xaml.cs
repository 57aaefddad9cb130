/*
 * Edits a file-writer setting held as a serialized string. OnSetContentString deserializes a
 * FileWriterSetting and copies each of its fields into the view model supplied to the constructor.
 * OnGetContentString goes the other way, building a new setting from the view model and
 * serializing it. The stored view model is the only state the two methods share.
 */
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telvevan.FibroViewLite.Connectivity.Model;
using System.Windows;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for FileWriterEditorView.xaml
    /// </summary>
    public partial class FileWriterEditorView : EditorView, IView
    {
        /// <summary>
        /// Set once by the constructor and shared by both content methods.
        /// </summary>
        private FileWriterEditorViewModel _vm;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileWriterEditorView"/> class.
        /// </summary>
        public FileWriterEditorView(FileWriterEditorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        internal override object OnSetContentString(string obj)
        {
            // A null result from deserialization falls back to a default setting, so all twelve
            // view-model fields are reset to defaults instead of keeping earlier values.
            var settings = Deserialize<FileWriterSetting>(obj) ?? new FileWriterSetting();
            if (settings != null)
            {
                _vm.FileTarget = settings.FileTarget;
                _vm.ExtractFileExpression = settings.ExtractFileExpression;
                _vm.DestinationFolder = settings.DestinationFolder;
                _vm.RelativeFilePath = settings.RelativeFilePath;
                _vm.LoginUser = settings.LoginUser;
                _vm.LoginPass = settings.LoginPass;
                _vm.Content = settings.Content;
                _vm.FileType = settings.FileType;
                // The FTP options are copied as stored, whatever FileTarget holds.
                _vm.FtpKeepAlive = settings.FtpKeepAlive;
                _vm.FtpUsePassive = settings.FtpUsePassive;
                _vm.FtpRetryTimes = settings.FtpRetryTimes;
                _vm.SkipWriteAccessCheck = settings.SkipWriteAccessCheck;
            }

            // The populated view model is returned as the editor's content object.
            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // Built from the same twelve fields that OnSetContentString reads, so both
                // directions cover the same data.
                var settings = new FileWriterSetting
                {
                    FileTarget = _vm.FileTarget,
                    ExtractFileExpression = _vm.ExtractFileExpression,
                    DestinationFolder = _vm.DestinationFolder,
                    RelativeFilePath = _vm.RelativeFilePath,
                    LoginUser = _vm.LoginUser,
                    LoginPass = _vm.LoginPass,
                    FileType = _vm.FileType,
                    Content = _vm.Content,
                    FtpKeepAlive = _vm.FtpKeepAlive,
                    FtpUsePassive = _vm.FtpUsePassive,
                    FtpRetryTimes = _vm.FtpRetryTimes,
                    SkipWriteAccessCheck = _vm.SkipWriteAccessCheck,
                };

                return Serialize(settings);
            }

            // Only reached when no view model is held.
            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only signals the save; the serialized text comes from OnGetContentString.
            RaiseOnSaved();
        }
    }
}
