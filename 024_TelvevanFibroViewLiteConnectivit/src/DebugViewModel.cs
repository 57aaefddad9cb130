/*
 * Backs a debugging screen for one connectivity channel. It loads the channel's main,
 * post-outbound and pre-inbound scripts into three text editors and its response templates into
 * fields, and tracks which of them differ from the loaded values. It saves them back through the
 * connectivity service and writes an audit entry. It also runs tests against the channel, appends
 * the returned log lines to an observable console list, clears those logs or exports them as CSV,
 * and keeps a separate test message for each channel id. Init must receive a DebugView before
 * SetChannel runs, because SetChannel writes straight into that view's editors and the script
 * properties read from it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.View;
using System.Windows.Forms;
using Telvevan.FSConnect.Localization;
using System.Windows;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class DebugViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigned only by Init when the view is a DebugView; while it is null, Script,
        /// PostOutBoundScript and PreInBoundScript return null.
        /// </summary>
        private DebugView _dview;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IConnectivityService _connectivityService;
        private readonly IUserManager _userManager;
        private RelayCommand _refreshCommand;
        private RelayCommand _clearLogsCommand;
        private RelayCommand _downloadCommand;
        private RelayCommand _runCommand;
        /// <summary>
        /// Holds the test run id. It is used only in the file name Download suggests.
        /// </summary>
        private string _testRunId;
        /// <summary>
        /// These three fields hold the script texts as last loaded by SetChannel. The TextChanged
        /// handlers compare the live editor text against them to set or clear each script's dirty
        /// flag.
        /// </summary>
        private string _script;
        private string _scriptPost;
        private string _scriptPre;
        private int _channelId;
        /// <summary>
        /// The template IDs are kept apart from the selected template objects, so an ID can be set
        /// before the template list has loaded and be matched later.
        /// </summary>
        private string _responseTemplateID;
        private string _errorResponseTemplateID;
        private MessageTemplate _selectedResponseTemplate;
        private MessageTemplate _selectedErrorResponseTemplate;
        private ObservableCollection<MessageTemplate> _availableMessageTemplates;
        private string _testMessage;
        private ObservableCollection<ConsoleOut> _channelLogs = new ObservableCollection<ConsoleOut>();
        /// <summary>
        /// Keeps the test message draft for each channel id, so switching channels brings back that
        /// channel's own draft.
        /// </summary>
        private IDictionary<int, string> _rawDic = new Dictionary<int, string>();

        /// <summary>
        /// One row of the test console. Time is nullable, although AppendLog always fills it.
        /// </summary>
        public class ConsoleOut
        {
            public DateTimeOffset? Time { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Filled once by the static constructor with every ContentTypes value and shared by all
        /// instances.
        /// </summary>
        private static ContentTypes[] _types;
        private ContentTypes _type;

        public ContentTypes[] AvaliableContentTypes
        {
            get
            {
                return _types;
            }
        }

        public ContentTypes ContentType
        {
            get
            {
                return _type;
            }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    RaisePropertyChanged(nameof(ContentType));
                }
            }
        }

        public string ResponseTemplateID
        {
            get
            {
                return _responseTemplateID;
            }
            set
            {
               // The setter does not mark anything dirty. If the template list is not loaded or
               // holds no template with this ID, the selection becomes null until
               // LoadMessageTemplatesAsync matches it again.
               if(_responseTemplateID != value)
                {
                    _responseTemplateID = value;
                    // This writes the field directly rather than going through
                    // SelectedResponseTemplate, because that setter ignores null and flags
                    // ResponseTemplate dirty.
                    _selectedResponseTemplate = AvailableMessageTemplates?.FirstOrDefault(x => x.TemplateID == value);
                    RaisePropertyChanged(nameof(SelectedResponseTemplate));
                    RaisePropertyChanged(nameof(ResponseTemplateID));
                }
            }
        }

        public string ErrorResponseTemplateID
        {
            get
            {
                return _errorResponseTemplateID;
            }
            set
            {
                if (_errorResponseTemplateID != value)
                {
                    _errorResponseTemplateID = value;
                    // This mirrors ResponseTemplateID: the field is written directly, so a missing
                    // match clears the selection without marking anything dirty.
                    _selectedErrorResponseTemplate = AvailableMessageTemplates?.FirstOrDefault(x => x.TemplateID == value);
                    RaisePropertyChanged(nameof(SelectedErrorResponseTemplate));
                    RaisePropertyChanged(nameof(ErrorResponseTemplateID));
                }
            }
        }

        [ObservableIgnore]
        public ObservableCollection<MessageTemplate> AvailableMessageTemplates
        {
            get
            {
                return _availableMessageTemplates;
            }
            set
            {
                if(!object.ReferenceEquals( _availableMessageTemplates,value))
                {
                    _availableMessageTemplates = value;
                    RaisePropertyChanged(nameof(AvailableMessageTemplates));
                }
            }
        }

        [ObservableIgnore]
        public MessageTemplate SelectedResponseTemplate
        {
            get
            {
                return _selectedResponseTemplate;
            }
            set
            {
                // Null is rejected, so this setter can never clear the selection; only the ID
                // setters can. Any new non-null object flags the ResponseTemplate key dirty, which
                // CanSaveScript checks.
                if(!object.ReferenceEquals(_selectedResponseTemplate,value) && value!=null)
                {
                    _selectedResponseTemplate = value;
                    _responseTemplateID = value?.TemplateID;
                    SetDirty(nameof(ResponseTemplate), true);
                    RaisePropertyChanged(nameof(ResponseTemplateID));
                    RaisePropertyChanged(nameof(SelectedResponseTemplate));
                }
            }
        }

        [ObservableIgnore]
        public MessageTemplate SelectedErrorResponseTemplate
        {
            get
            {
                return _selectedErrorResponseTemplate;
            }
            set
            {
                // This mirrors SelectedResponseTemplate: null is ignored and a change flags the
                // ErrorResponseTemplate key dirty.
                if(!object.ReferenceEquals(_selectedErrorResponseTemplate,value) && value!=null)
                {
                    _selectedErrorResponseTemplate = value;
                    _errorResponseTemplateID = value?.TemplateID;
                    SetDirty(nameof(ErrorResponseTemplate), true);
                    RaisePropertyChanged(nameof(ErrorResponseTemplateID));
                    RaisePropertyChanged(nameof(SelectedErrorResponseTemplate));
                }
            }
        }

        /// <summary>
        /// Only resolves services here; the view arrives later through Init.
        /// </summary>
        public DebugViewModel(IServiceContainer container) : base(container)
        {
            _connectivityService = container.Resolve<IConnectivityService>();
            _messageTemplateService = container.Resolve<IMessageTemplateService>();
            _userManager = container.Resolve<IUserManager>();

        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Templates load only while connected. Without them the list stays null, so the ID
            // setters resolve no template objects. The task is not awaited, and
            // LoadMessageTemplatesAsync already reports its own failures.
            if(IsConnected)
            {
                LoadMessageTemplatesAsync().Forget(_log);
            }
        }

        public int ChannelId
        {
            get
            {
                return _channelId;
            }
            set
            {
                // A new channel id triggers Clear on a thread-pool task, which wipes the server
                // test log, the console and DebugData. It also raises TestMessage so bindings show
                // the new channel's draft. Clear is async void, so StartNew completes as soon as
                // Clear reaches its first await.
                if (_channelId != value)
                {
                    _channelId = value;
                    RaisePropertyChanged(nameof(ChannelId));
                    RaisePropertyChanged(nameof(TestMessage));
                    Task.Factory.StartNew(Clear);
                }
            }
        }

        #region Message Templates

        /// <summary>
        /// The template list is replaced with a new collection, and both selections are matched
        /// again from the stored IDs. If an ID has no match, FirstOrDefault gives null and the
        /// selection setters ignore it, so the old selection object stays. If a match is a
        /// different object from the current selection, the setter marks the template dirty.
        /// </summary>
        private async Task LoadMessageTemplatesAsync()
        {
            try
            {
                IsBusy = true;
                var result = await _messageTemplateService.GetAll();
                AvailableMessageTemplates = new ObservableCollection<MessageTemplate>(result);
                SelectedResponseTemplate = AvailableMessageTemplates.FirstOrDefault(x => x.TemplateID == ResponseTemplateID);
                SelectedErrorResponseTemplate = AvailableMessageTemplates.FirstOrDefault(x => x.TemplateID == ErrorResponseTemplateID);

            }
            catch(Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        private ChannelStatus _channelStatus;

        public ChannelStatus ChannelStatus
        {
            get
            {
                return _channelStatus;
            }
            set
            {
                if(_channelStatus != value)
                {
                    _channelStatus = value;
                    RaisePropertyChanged(nameof(ChannelStatus));
                }
            }
        }

        /// <summary>
        /// Returns at once: LoadChannel is async void and finishes after this call returns.
        /// </summary>
        public void SetChannelId(int channelId)
        {
            LoadChannel(channelId);
        }
        private async void LoadChannel(int id)
        {
            try
            {
                IsBusy = true;
                var channel = await _connectivityService.GetChannel(id);
                // A null channel leaves every field and editor as it was.
                if (channel != null)
                {
                    SetChannel(channel);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// ChannelId is set first, outside the UI dispatch, so the log clear and the switch of
        /// TestMessage happen before the UI block runs at ApplicationIdle priority. Inside that
        /// block, the snapshots, editor texts and template values are written, and then all seven
        /// dirty flags are reset.
        /// </summary>
        private void SetChannel(ChannelInstance channel)
        {
            if (channel != null)
            {
                ChannelId = channel.ID;
                ExecuteOnUIThread(() =>
                {
                    // The snapshots must be updated before the editor Text assignments. Any
                    // TextChanged raised by those assignments then compares against the new values
                    // and finds them equal.
                    _script = channel.Script;
                    _scriptPost = channel.PostOutBoundScript;
                    _scriptPre = channel.PreInBoundScript;

                    _dview.textEditor.Text = channel.Script;
                    _dview.textEditorPostOutBoundScript.Text = channel.PostOutBoundScript;
                    _dview.textEditorPreInBoundScript.Text = channel.PreInBoundScript;
                    // These setters mark templates dirty as a side effect. The SetDirty calls
                    // below undo that, so the order must stay: values first, then the resets.
                    ResponseTemplate = channel.ResponseTemplate;
                    ErrorResponseTemplate = channel.ErrorResponseTemplate;
                    ResponseTemplateID = channel.ResponseTemplateID;
                    ErrorResponseTemplateID = channel.ErrorResponseTemplateID;
                    ChannelStatus = channel.Status;
                    SetDirty(nameof(Script), false);
                    SetDirty(nameof(PostOutBoundScript), false);
                    SetDirty(nameof(PreInBoundScript), false);
                    SetDirty(nameof(ResponseTemplate), false);
                    SetDirty(nameof(ErrorResponseTemplate), false);
                    SetDirty(nameof(ResponseTemplateID), false);
                    SetDirty(nameof(ErrorResponseTemplateID), false);
                    // Re-evaluates CanSaveScript now that every flag is false, which disables
                    // saving right after a load.
                    SaveScriptCommand.RaiseCanExecuteChanged();
                },DispatcherPriority.ApplicationIdle);
            }
        }

        public ObservableCollection<ConsoleOut> Logs
        {
            get
            {
                return _channelLogs;
            }
            set
            {
                _channelLogs = value;
                RaisePropertyChanged(nameof(Logs));
            }
        }

        public ICommand ClearCommand
        {
            get
            {
                // ClearCommand is stored in the _refreshCommand field and runs Clear, which also
                // resets DebugData.
                return _refreshCommand ?? (_refreshCommand = new RelayCommand(Clear, false));
            }
        }

        public ICommand ClearLogsCommand
        {
            get
            {
                return _clearLogsCommand ?? (_clearLogsCommand = new RelayCommand(ClearLogs, false));
            }
        }

        public ICommand DownloadCommand
        {
            get
            {
                return _downloadCommand ?? (_downloadCommand = new RelayCommand(Download, false));
            }
        }

        public string TestRunId
        {
            get
            {
                return _testRunId;
            }
            set
            {
                if (_testRunId != value)
                {
                    _testRunId = value;
                    RaisePropertyChanged(nameof(TestRunId));
                }
            }
        }

        public string TestMessage
        {
            get
            {
                string msg;
                // If the channel has no draft yet, TryGetValue leaves msg null and null is
                // returned.
                _rawDic.TryGetValue(ChannelId, out msg);
                return msg;
            }
            set
            {
                // The value is stored under whatever ChannelId is current, so a draft typed before
                // a channel loads goes under id 0.
                _rawDic[ChannelId] = value;
                RaisePropertyChanged(nameof(TestMessage));
            }
        }

        private async void Download()
        {
            IsBusy = true;
            try
            {
                var dialog = new SaveFileDialog();
                dialog.Title = Resources.Connectivity_DownloadLog;
                // For example, TestRunId 42 suggests test_42_ followed by the local time in
                // yyyyMMdd_HHmmss form and then _logs.csv. A null TestRunId gives test__ followed
                // by the timestamp.
                dialog.FileName = $"test_{TestRunId}_{DateTime.Now:yyyyMMdd_HHmmss}_logs.csv";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dialog.CheckPathExists = true;
                var res = dialog.ShowDialog();
                // Only OK or Yes proceed; cancelling the dialog ends the method without a message.
                if (res == System.Windows.Forms.DialogResult.OK || res == System.Windows.Forms.DialogResult.Yes)
                {
                    if (!string.IsNullOrEmpty(dialog.FileName))
                    {
                        // The stream comes from the dialog's chosen path. The whole CSV text is
                        // built first, then written as UTF-8 in one call.
                        var fs = dialog.OpenFile();
                        var txt = await Utility.ToCsvString(Logs);
                        var bytes = Encoding.UTF8.GetBytes(txt);  //使用 windows-1252 时,中文出现乱码
                        await fs.WriteAsync(bytes, 0, bytes.Length);
                        fs.Close();
                        ShowMessage(string.Format(Resources.Connectivity_Format_DownloadCompleted, dialog.FileName));

                    }
                    else
                    {
                        ShowMessage(Resources.Connectivity_DownloadPathIsNull);
                    }
                }

            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The server test log is cleared first. The console and DebugData are wiped on the UI
        /// thread only after that call succeeds, so a failed clear leaves both as they were.
        /// </summary>
        private async void Clear()
        {

            IsBusy = true;
            try
            {
                await _connectivityService.ClearTestLog();
                ExecuteOnUIThread(() =>
                {
                    Logs.Clear();
                    DebugData = null;
                },DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Unlike Clear, this keeps DebugData and writes an audit entry on both success and
        /// failure, each carrying the channel id.
        /// </summary>
        private async void ClearLogs()
        {

            IsBusy = true;
            try
            {
                await _connectivityService.ClearTestLog();
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"清除通道脚本测试日志,通道ID:{ChannelId}",
                    Result = "成功",
                });
                ExecuteOnUIThread(() =>
                {
                    Logs.Clear();
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                // The failure audit entry is written before the error is shown and includes the
                // exception message.
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"清除通道脚本测试日志失败,通道ID:{ChannelId},出错信息:{ex.Message}",
                    Result = "失败",
                });
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public ICommand RunCommand
        {
            get
            {
                return _runCommand ?? (_runCommand = new RelayCommand(RunTest, CanRunTest, false));
            }
        }

        /// <summary>
        /// A result with no log lines, or a null result, leaves DebugData and the console
        /// unchanged. Otherwise the result's Data replaces DebugData and its lines are appended on
        /// the UI thread.
        /// </summary>
        private async void RunTest()
        {
            IsBusy = true;
            try
            {
                // With override off, the TestMessage text is sent. Otherwise null is sent and the
                // service picks the message.
                string msg = OverrideRawMessage ? null : TestMessage;
                var result = await _connectivityService.RunNewTest(ChannelId, msg, ContentType);
                if(result!=null && result.Logs!=null && result.Logs.Any())
                {
                    DebugData = result.Data;
                    // This overload passes result.Logs into the lambda as l, and AppendLog runs at
                    // ApplicationIdle priority.
                    ExecuteOnUIThread((l) =>
                    {
                        AppendLog(l);
                    }, result.Logs, DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// New rows are appended to what is already there, so repeated runs keep adding to the
        /// console until it is cleared.
        /// </summary>
        private void AppendLog(IEnumerable<ChannelLog> logs)
        {
            foreach (var log in logs)
            {

                // An entry with no StartTime is stamped with the current time. Every time is
                // converted to local time, so an entry stamped 08:00 at offset zero shows as 10:00
                // on a machine at UTC+2.
                Logs.Add(new ConsoleOut { Time = (log.StartTime ?? DateTime.Now).ToLocalTime(), Message = log.Message });
            }
        }

        private bool CanRunTest()
        {
            // Running is blocked while any operation in this view model has IsBusy set.
            return !IsBusy;
        }

        #region Script

        /// <summary>
        /// These properties read the editors live, so saving sends whatever text is on screen, not
        /// the snapshot fields.
        /// </summary>
        public string Script => _dview?.textEditor?.Text;

        public string PostOutBoundScript => _dview?.textEditorPostOutBoundScript?.Text;

        public string PreInBoundScript => _dview?.textEditorPreInBoundScript?.Text;

        private string _response;
        private string _errorResponse;

        public string ResponseTemplate
        {
            get
            {
                return _response;
            }
            set
            {
                if (_response != value)
                {
                    _response = value;
                    // Any change marks the template dirty, including changes made by SetChannel;
                    // SetChannel resets the flag afterwards.
                    SetDirty(nameof(ResponseTemplate), true);
                    RaisePropertyChanged(nameof(ResponseTemplate));
                }
            }
        }

        public string ErrorResponseTemplate
        {
            get
            {
                return _errorResponse;
            }
            set
            {
                if (_errorResponse != value)
                {
                    _errorResponse = value;
                    SetDirty(nameof(ErrorResponseTemplate), true);
                    RaisePropertyChanged(nameof(ErrorResponseTemplate));
                }
            }
        }

        private RelayCommand _saveScriptCommand;
        public RelayCommand SaveScriptCommand
        {
            get
            {
                return _saveScriptCommand ?? (_saveScriptCommand = new RelayCommand(SaveScript, CanSaveScript, false));
            }
        }

        /// <summary>
        /// Saving is allowed when any one of the seven tracked keys is dirty.
        /// </summary>
        private bool CanSaveScript()
        {
            return IsDirty(nameof(Script)) || IsDirty(nameof(PreInBoundScript)) || IsDirty(nameof(PostOutBoundScript))
                || IsDirty(nameof(ResponseTemplate)) || IsDirty(nameof(ErrorResponseTemplate)) || IsDirty(nameof(ResponseTemplateID))
                || IsDirty(nameof(ErrorResponseTemplateID));
        }

        private async void SaveScript()
        {
            IsBusy = true;
            try
            {
                // Sends a new ChannelInstance holding only the editable script and template
                // fields, with the current editor texts and template IDs.
                var succeeded = await _connectivityService.UpdateScript(ChannelId, new ChannelInstance { Script = Script,
                    PostOutBoundScript = PostOutBoundScript, PreInBoundScript = PreInBoundScript, ResponseTemplate = ResponseTemplate,
                    ErrorResponseTemplate=ErrorResponseTemplate, ResponseTemplateID= ResponseTemplateID, ErrorResponseTemplateID= ErrorResponseTemplateID });

                // The audit entry starts in its failure form and is changed only when UpdateScript
                // returns true. A false result still writes this failure entry but shows no
                // message.
                var auditLog = new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"保存通道脚本失败,通道ID:{ChannelId}",
                    Result = "失败",
                };

                if (succeeded)
                {
                    // Reloading through SetChannel refreshes the snapshots from the saved channel
                    // and resets every dirty flag, which disables saving again.
                    var channel = await _connectivityService.GetChannel(ChannelId);
                    SetChannel(channel);
                    ShowNotification(NotificationType.Information, Resources.Message_SaveScript_Succeed);

                    auditLog.Operate = $"保存通道脚本成功,通道ID:{ChannelId},通道名称:{channel.Name}";
                    auditLog.Result = "成功";
                }
                await _userManager.CreateAuditLog(auditLog);
            }
            catch (Exception ex)
            {
                // An exception from the update or the reload writes a separate audit entry with
                // the exception message.
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"保存通道脚本出错,通道ID:{ChannelId},出错信息:{ex.Message}",
                    Result = "失败",
                });
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        static DebugViewModel()
        {
            // Enum.GetValues returns an array of the enum's own type, so the cast gives a filled
            // ContentTypes[].
            _types = Enum.GetValues(typeof(ContentTypes)) as ContentTypes[];
        }

        private bool _overrideRaw;
        /// <summary>
        /// When this is true, RunTest sends null in place of TestMessage.
        /// </summary>
        public bool OverrideRawMessage
        {
            get
            {
                return _overrideRaw;
            }
            set
            {
                if (_overrideRaw != value)
                {
                    _overrideRaw = value;
                    RaisePropertyChanged(nameof(OverrideRawMessage));
                }

            }
        }

        /// <summary>
        /// This is the inverse of OverrideRawMessage and has no backing field of its own.
        /// </summary>
        public bool CanEditRawMessage
        {
            get
            {
                return !_overrideRaw;
            }
        }

        private dynamic _debugData;
        /// <summary>
        /// Holds the Data object from the last test run that returned log lines; Clear sets it back
        /// to null.
        /// </summary>
        public dynamic DebugData
        {
            get
            {
                return _debugData;
            }
            set
            {
                if (_debugData != value)
                {
                    _debugData = value;
                    RaisePropertyChanged(nameof(DebugData));
                }
            }
        }

        public override void Init(IView view)
        {
            base.Init(view);
            // The editor handlers are attached only for a DebugView. Other views leave _dview
            // null, and SetChannel then fails when it reaches the editors.
            if (view is DebugView)
            {
                _dview = (DebugView)view;
                _dview.textEditor.TextChanged += TextEditor_TextChanged; ;
                _dview.textEditorPostOutBoundScript.TextChanged += TextEditorPostOutBoundScript_TextChanged;
                _dview.textEditorPreInBoundScript.TextChanged += TextEditorPreInBoundScript_TextChanged;
            }
        }

        /// <summary>
        /// The dirty flag follows the comparison both ways. Typing one character sets the flag;
        /// deleting it again, so the text equals the snapshot, clears it and can disable saving.
        /// </summary>
        private void TextEditorPreInBoundScript_TextChanged(object sender, EventArgs e)
        {
            if (!string.Equals(_scriptPre, PreInBoundScript))
            {
                SetDirty(nameof(PreInBoundScript), true);
            }
            else
            {
                SetDirty(nameof(PreInBoundScript), false);
            }
            SaveScriptCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Same rule as the pre-inbound handler, compared against the post-outbound snapshot.
        /// </summary>
        private void TextEditorPostOutBoundScript_TextChanged(object sender, EventArgs e)
        {
            if (!string.Equals(_scriptPost, PostOutBoundScript))
            {
                SetDirty(nameof(PostOutBoundScript), true);
            }
            else
            {
                SetDirty(nameof(PostOutBoundScript), false);
            }
            SaveScriptCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Same rule, for the main script editor against its snapshot.
        /// </summary>
        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            if (!string.Equals(_script, Script))
            {
                SetDirty(nameof(Script), true);
            }
            else
            {
                SetDirty(nameof(Script), false);
            }
            SaveScriptCommand.RaiseCanExecuteChanged();
        }

        #endregion

        RelayCommand _editCommand;
        public RelayCommand EditCommand
        {
            get
            {
                // The command is built once, from the container, as a ChildWindowCommand given a
                // named "options" parameter. It opens the template edit view as a modal,
                // full-screen, maximizable window sized 1360 by 720 with a margin of 40, and its
                // callback is EditTemplateCallback.
                if (_editCommand == null)
                {
                    _editCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        FullScreen = true,
                        View = "ConnectivityModuleMessageTemplateEditView",
                        Size = new Size(1360, 720),
                        Title = Resources.Label_TemplateEdit,
                        OpenModal = true,
                        Callback = EditTemplateCallback,
                        CanMaximize = true,
                        Margin = new Thickness(40)
                    }));
                }
                return _editCommand;
            }
        }

        /// <summary>
        /// The result is not inspected, so the template list is reloaded however the edit window
        /// closes, and both selections are matched again by ID.
        /// </summary>
        private async void EditTemplateCallback(ChildWindowResult result)
        {
            await LoadMessageTemplatesAsync();
        }
    }
}
