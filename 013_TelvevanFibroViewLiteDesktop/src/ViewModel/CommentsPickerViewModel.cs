/*
 * Backs a popup where the user builds comment text for an exam. On view load it reads the
 * dictionary named by DictionaryName into Comments on a background task. It also reads a Lua
 * script into ScriptCode, and the script file depends on two configuration flags; a configuration
 * change re-reads the script. Every change to SelectedComments rebuilds CommentsText from the
 * chosen items, while RunCommand replaces CommentsText with the first value returned by running
 * ScriptCode against SelectExam and Comments. SaveScriptCommand writes ScriptCode back to the file
 * chosen by the flags, and OkCommand closes the popup with CommentsText as its result.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Command;
using Telvevan.FSConnect.Localization;
using Neo.IronLua;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class CommentsPickerViewModel : PopupViewModel
    {
        #region Localized

        /// <summary>
        /// The query must match at most one dictionary with this name. SingleOrDefault throws on
        /// two or more, which LoadCommentsAsync reports as an error, leaving the list unloaded.
        /// </summary>
        private const string DictionaryName = "CommentDictionary";

        #endregion Localized

        private IDictionaryService _dictService;

        private ObservableCollection<DictionaryItem> _comments;
        private ObservableCollection<DictionaryItem> _selectedComments;
        private string _commentsText;
        private bool _isTipsVisible;

        private bool _wrapCommentsText = true;
        /// <summary>
        /// True only after the dictionary was found; while it is false, every service reconnect
        /// starts another load.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Set from the popup payload and handed to the Lua script as the global exam.
        /// </summary>
        private ExamViewModel _selectExam;
        private string _scriptCode;
        private readonly IWorkspace _workSpace;

        public CommentsPickerViewModel(IServiceContainer container)
           : base(container)
        {
            _dictService = container.Resolve<IDictionaryService>();
            _configuration = container.Resolve<IConfiguration>();
            // The script path depends on configuration flags, so a change re-reads the script.
            _configuration.Changed += _configuration_Changed;
            _workSpace = container.Resolve<IWorkspace>();
            Comments = new ObservableCollection<DictionaryItem>();
            SelectedComments = new ObservableCollection<DictionaryItem>();
            // Adding, removing or clearing selected items rebuilds CommentsText through
            // UpdateCommentsText.
            SelectedComments.CollectionChanged += SelectedComments_CollectionChanged;
            RunCommand = new RelayCommand(OnRunScript);
            SaveScriptCommand = new RelayCommand(OnSaveScript);
            OkCommand = new RelayCommand(ComfirmComments);
            ScriptCode = String.Empty;
        }

        /// <summary>
        /// The two flag properties read straight from configuration, so bindings are told to
        /// re-read them before the script for the new flag pair is loaded.
        /// </summary>
        private void _configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            RaisePropertyChanged("IsEnableNewIndicationValue");
            RaisePropertyChanged("IsEnableIndicationReport");
            SetScript();
        }

        /// <summary>
        /// Loads the script file for the current flag pair into ScriptCode. If the file is missing,
        /// an empty one is created and ScriptCode keeps whatever it held before, for example the
        /// text of the other flag pair's script. Any file error is shown as an error message rather
        /// than thrown.
        /// </summary>
        private void SetScript()
        {
            try
            {
                var scriptPath = LuaScriptsHelper.GetScriptPath(IsEnableIndicationReport && IsEnableNewIndicationValue,
                    _workSpace.ConfigRoot.FullName);
                _log.Info("OnViewLoad load luaScript path is :" + scriptPath + " ");
                if (File.Exists(scriptPath))
                {
                    var luaScriptContent = File.ReadAllText(scriptPath);
                    ScriptCode = luaScriptContent;
                }
                else
                {
                    // Close releases the handle at once, so a later save can open the file.
                    File.Create(scriptPath).Close();
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Comments load on a thread-pool task, while the script is read on the calling thread
            // right after.
            Task.Factory.StartNew(LoadCommentsAsync);
            SetScript();
        }

        protected override void OnServiceConnected(object sender, EventArgs e)
        {
            base.OnServiceConnected(sender, e);
            // Retries a load that found no dictionary or failed.
            if (!_isLoaded)
            {
                Task.Factory.StartNew(LoadCommentsAsync);
            }
        }

        protected override void OnSetpayload(object payload)
        {
            base.OnSetpayload(payload);
            if (payload != null)
            {
                // A non-null payload must be an ExamViewModel or the cast throws; a null payload
                // keeps the previous exam.
                SelectExam = (ExamViewModel)payload;
            }
        }

        public RelayCommand RunCommand { get; set; }
        public RelayCommand SaveScriptCommand { get; set; }
        public RelayCommand OkCommand { get; private set; }

        public ExamViewModel SelectExam
        {
            get => _selectExam;
            set
            {
                _selectExam = value;
                RaisePropertyChanged(nameof(SelectExam));
            }
        }

        public ObservableCollection<DictionaryItem> Comments
        {
            get
            {
                return _comments;
            }
            set
            {
                _comments = value;
                OnPropertyChanged("Comments");
            }
        }
        public string ScriptCode
        {
            get
            {
                return _scriptCode;
            }
            set
            {
                _scriptCode = value;
                RaisePropertyChanged(nameof(ScriptCode));
            }
        }


        /// <summary>
        /// Written by UpdateCommentsText and by OnRunScript, and returned as the popup result by
        /// OkCommand.
        /// </summary>
        public string CommentsText
        {
            get
            {
                return _commentsText;
            }
            set
            {
                if (_commentsText != value)
                {
                    _commentsText = value;
                    OnPropertyChanged("CommentsText");
                }
            }
        }

        public ObservableCollection<DictionaryItem> SelectedComments
        {
            get
            {
                return _selectedComments;
            }
            set
            {
                if (_selectedComments != value)
                {
                    _selectedComments = value;
                    OnPropertyChanged("SelectedComments");
                }
            }
        }

        /// <summary>
        /// The default of true puts each selected comment on its own line; changing the value
        /// rebuilds CommentsText at once.
        /// </summary>
        public bool WrapCommentsText
        {
            get
            {
                return _wrapCommentsText;
            }
            set
            {
                if (_wrapCommentsText != value)
                {
                    _wrapCommentsText = value;
                    UpdateCommentsText();
                }
            }
        }

        public bool IsTipsVisible
        {
            get { return _isTipsVisible; }
            set
            {
                if (_isTipsVisible != value)
                {
                    _isTipsVisible = value;
                    OnPropertyChanged("IsTipsVisible");
                }
            }
        }

        /// <summary>
        /// Not cached: each get reads configuration and each set writes it, as does
        /// IsEnableIndicationReport below.
        /// </summary>
        public bool IsEnableNewIndicationValue
        {
            get { return _configuration.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue"); }
            set
            {
                _configuration.SetValue("OtherSetting.IsEnableNewIndicationValue", value);
                RaisePropertyChanged("IsEnableNewIndicationValue");
            }
        }

        public bool IsEnableIndicationReport
        {
            get { return _configuration.GetValue<bool>("Plugin.IsEnableIndicationReport"); }
            set
            {
                _configuration.SetValue("Plugin.IsEnableIndicationReport", value);
                RaisePropertyChanged("IsEnableIndicationReport");
            }
        }
        /// <summary>
        /// Writes ScriptCode back as UTF-8. The file name is picked here from the same two flags
        /// that SetScript passes to LuaScriptsHelper, so both must resolve to the same file. With
        /// both flags true the file is LuaCode_NewIndication_newE.lua under the config root;
        /// otherwise it is LuaCode.lua.
        /// </summary>
        private void OnSaveScript()
        {
            try
            {
                var content = ScriptCode;
                var scripName = IsEnableIndicationReport && IsEnableNewIndicationValue ? "LuaCode_NewIndication_newE.lua" : "LuaCode.lua";
                var scriptPath = Path.Combine(_workSpace.ConfigRoot.FullName, scripName);
                _log.Info("script path : " + scriptPath);
                if (!File.Exists(scriptPath))
                {
                    using (File.Create(scriptPath)) { }
                }
                File.WriteAllText(scriptPath, content, Encoding.UTF8);
                ShowMessage(Telvevan.FSConnect.Localization.Resources.Save_Succeed);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }
        /// <summary>
        /// Runs ScriptCode in a fresh Lua environment that is disposed after each run, so no
        /// globals carry over between runs. The script sees exam (SelectExam) and Comments (all
        /// dictionary items, not only the selected ones). Its first returned value, through
        /// ToString, becomes CommentsText, and a nil first value makes CommentsText null. Script
        /// errors become an error notification, where "test.lua" appears only as the chunk name.
        /// </summary>
        public void OnRunScript()
        {
            try
            {
                using (Lua lua = new Lua())
                {
                    LuaGlobal g = lua.CreateEnvironment();
                    g["exam"] = SelectExam;
                    g["Comments"] = Comments;
                    object[] ret = g.DoChunk(ScriptCode, "test.lua", new KeyValuePair<string, object>[] { });
                    object o = ret[0];
                    CommentsText = o?.ToString();
                }
            }
            catch (System.Exception e)
            {
                ShowErrorNotification(e);
            }
        }


        /// <summary>
        /// Started through Task.Factory.StartNew, so the returned task ends at the first await and
        /// every error must be handled here. IsBusy stops a second load from starting while one
        /// runs, for example when a reconnect arrives during the load begun on view load.
        /// </summary>
        private async void LoadCommentsAsync()
        {
            if (IsBusy)
            {
                return;
            }
            try
            {
                IsBusy = true;
                IsTipsVisible = false;
                var dicts = await _dictService.Query(d => d.Name == DictionaryName, false);
                var dict = dicts.SingleOrDefault();
                if (dict != null)
                {
                    _isLoaded = true;
                    var commentDic = dict.Items;
                    // Tips show when the dictionary exists but holds no items.
                    IsTipsVisible = commentDic == null || commentDic.Count == 0;
                    // The bound collections are replaced on the UI thread at idle priority.
                    // Clearing the selection also empties CommentsText through the collection
                    // handler.
                    ExecuteOnUIThread(items =>
                    {
                        IEnumerable<DictionaryItem> source = items;
                        Comments = new ObservableCollection<DictionaryItem>(source ?? Enumerable.Empty<DictionaryItem>());
                        SelectedComments?.Clear();
                    }, commentDic, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // No dictionary: the lists are emptied and _isLoaded stays false, so the next
                    // reconnect tries again.
                    IsTipsVisible = true;
                    ExecuteOnUIThread(() =>
                    {
                        Comments?.Clear();
                        SelectedComments?.Clear();
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception e)
            {
                _isLoaded = false;
                ShowErrorMessage(e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SelectedComments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateCommentsText();
        }

        /// <summary>
        /// Joins the DisplayValue of each selected item, appending the configured separator and,
        /// when wrapping, a newline after each one, then trims whitespace from both ends. For "A"
        /// and "B" with separator ";" and wrapping on, the builder holds "A;" newline "B;" newline
        /// and the result is "A;" newline "B;". Trim removes only whitespace, so a non-blank
        /// separator stays after the last item: "," with wrapping off gives "A,B,". A missing
        /// separator setting counts as empty.
        /// </summary>
        private void UpdateCommentsText()
        {
            var list = SelectedComments?.Select(d => d.DisplayValue).ToList();
            if (list?.Count > 0)
            {
                var builder = new StringBuilder();
                var separator = _configuration.GetStringValue("CommentsSeparator") ?? string.Empty;
                var lineBreak = WrapCommentsText ? Environment.NewLine : string.Empty;
                list.ForEach(comment =>
                {
                    builder.Append(comment)
                        .Append(separator)
                        .Append(lineBreak);
                });
                CommentsText = builder.ToString().Trim();
            }
            else
            {
                CommentsText = string.Empty;
            }
        }

        private void ComfirmComments()
        {
            Close(true, CommentsText);
        }
    }
}
