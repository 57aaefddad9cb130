/*
 * Backs the editor for writing output files. It holds the target, file type, folder, path, login
 * and FTP options as bindable properties, and each setter stores its value and raises its change
 * notification. The target and file-type choices come from enum lists built once and cached.
 * TestAccessCommand copies the current settings into a new FileWriterSetting and hands it to a
 * FileWriterTask on a worker thread. It then shows either a success message or the task's first
 * error, with IsBusy set for the duration.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.IO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    /// <summary>
    /// 写文件相关 ViewModel
    /// </summary>
    public class FileWriterEditorViewModel : ViewModelBase
    {
        private IConnectivityService _connectivityService;
        public FileWriterEditorViewModel(IServiceContainer container) : base(container)
        {
            _connectivityService = container.Resolve<IConnectivityService>();
        }

        private IEnumerable<EnumMemberViewModel> _availableFileTypes;
        public IEnumerable<EnumMemberViewModel> AvailableFileTypes
        {
            // Built on first read and kept in the field, so later reads give bound controls the
            // same list instance.
            get { return _availableFileTypes ?? (_availableFileTypes = EnumDataSource.FromType<FibroViewLite.Connectivity.Model.FileType>()); }
        }

        private IEnumerable<EnumMemberViewModel> _availableFileTargets;
        public IEnumerable<EnumMemberViewModel> AvailableFileTargets
        {
            get { return _availableFileTargets ?? (_availableFileTargets = EnumDataSource.FromType<OutFileTarget>()); }
        }

        private OutFileTarget _fileTarget;
        private FibroViewLite.Connectivity.Model.FileType _fileType;
        private string _extractFileExpression;
        private string _destinationFolder;
        private string _relativeFilePath;
        private string _loginUser;
        private string _loginPass;
        private string _content;

        private ICommand _testAccessCommand;
        public ICommand TestAccessCommand
        {
            // Created once on first read; it runs TestAccess with no parameter.
            get { return _testAccessCommand ?? (_testAccessCommand = new RelayCommand(TestAccess)); }
        }

        private bool _skipWriteAccessCheck;
        private bool _ftpUsePassive;
        private bool _ftpKeepAlive;
        private int _ftpRetryTimes;

        public FibroViewLite.Connectivity.Model.FileType FileType
        {
            get { return _fileType; }
            set
            {
                // Changing FileType also raises IsText, because IsText is computed from FileType
                // and has no setter of its own to notify the view.
                _fileType = value;
                RaisePropertyChanged(nameof(FileType));
                RaisePropertyChanged(nameof(IsText));
            }
        }

        /// <summary>
        /// True only when the selected FileType is Text; in this comparison the left FileType is
        /// the property and FileType.Text names the enum member.
        /// </summary>
        public bool IsText { get { return FileType == FileType.Text; } }

        public OutFileTarget FileTarget
        {
            get => _fileTarget;
            set { _fileTarget = value; RaisePropertyChanged(nameof(FileTarget)); }
        }

        public string Content
        {
            get { return _content; }
            set { _content = value; RaisePropertyChanged(nameof(Content)); }
        }

        public string DestinationFolder
        {
            get { return _destinationFolder; }
            set { _destinationFolder = value; RaisePropertyChanged(nameof(DestinationFolder)); }
        }

        public string ExtractFileExpression
        {
            get { return _extractFileExpression; }
            set { _extractFileExpression = value; RaisePropertyChanged(nameof(ExtractFileExpression)); }
        }

        public string RelativeFilePath
        {
            get { return _relativeFilePath; }
            set { _relativeFilePath = value; RaisePropertyChanged(nameof(RelativeFilePath)); }
        }

        public string LoginUser
        {
            get { return _loginUser; }
            set { _loginUser = value; RaisePropertyChanged(nameof(LoginUser)); }
        }

        public string LoginPass
        {
            get { return _loginPass; }
            set { _loginPass = value; RaisePropertyChanged(nameof(LoginPass)); }
        }

        public bool SkipWriteAccessCheck
        {
            get => _skipWriteAccessCheck;
            set { _skipWriteAccessCheck = value; RaisePropertyChanged(nameof(SkipWriteAccessCheck)); }
        }

        public bool FtpUsePassive
        {
            get => _ftpUsePassive;
            set { _ftpUsePassive = value; RaisePropertyChanged(nameof(FtpUsePassive)); }
        }

        public bool FtpKeepAlive
        {
            get => _ftpKeepAlive;
            set { _ftpKeepAlive = value; RaisePropertyChanged(nameof(FtpKeepAlive)); }
        }
        public int FtpRetryTimes
        {
            get => _ftpRetryTimes;
            set { _ftpRetryTimes = value; RaisePropertyChanged(nameof(FtpRetryTimes)); }
        }


        private void TestAccess()
        {
            // IsBusy is set before the worker starts and reset in finally, so it clears after
            // success, after a reported failure or after an exception.
            IsBusy = true;
            // The task is handed to Forget with _log rather than awaited, so the command returns
            // at once and the result appears only as a message.
            Task.Run(() =>
            {
                try
                {
                    // A fresh FileWriterSetting is filled from the property values as they stand
                    // when the worker runs, so each test uses the current login, paths, target and
                    // FTP flags.
                    var task = new FileWriterTask(new FileWriterSetting()
                    {
                        LoginUser = this.LoginUser,
                        LoginPass = this.LoginPass,
                        ExtractFileExpression = this.ExtractFileExpression,
                        DestinationFolder = this.DestinationFolder,
                        FileTarget = this.FileTarget,
                        RelativeFilePath = this.RelativeFilePath,
                        SkipWriteAccessCheck = SkipWriteAccessCheck,
                        FtpKeepAlive = FtpKeepAlive,
                        FtpUsePassive = FtpUsePassive
                    });

                    // Only TestAccess is called here, not a write; its IsSuccess alone decides
                    // which message is shown.
                    var rs = task.TestAccess();
                    if (rs.IsSuccess)
                    {
                        ShowMessage("FileWriter can access.");
                    }
                    else
                    {
                        // Only the first error in the result is shown; any further errors are not
                        // displayed.
                        ShowMessage(rs.GetFirstErrorMessage());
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
