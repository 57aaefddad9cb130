/*
 * Edits an outbound HTTP task setting and can run it as a test. OnSetContentString copies a
 * deserialized HttpSetting into the injected view model, turning the parameter, header and form
 * dictionaries into editable key/value collections, and OnGetContentString does the reverse before
 * serializing. Test_Click builds an HttpTask from ContentString, runs it, asserts any returned
 * data and shows the collected log. The two toggle handlers add or remove four fixed ESCloud rows
 * in the view model's Parameters.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.Http;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// HttpSettingEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class HttpSettingEditorView : EditorView, IView
    {
        private HttpSettingEditorViewModel _vm;

        public HttpSettingEditorView(HttpSettingEditorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        internal override object OnSetContentString(string content)
        {
            var setting = Deserialize<HttpSetting>(content) ?? new HttpSetting();

            if (setting != null)
            {
                _vm.HttpUrl = setting.Url;
                _vm.SelectedHttpVerb = setting.Verb;
                _vm.Timeout = setting.Timeout;
                _vm.Interval = setting.Interval;
                _vm.SelectedHttpAuthType = setting.AuthType;
                _vm.AuthUserName = setting.AuthUserName;
                _vm.AuthPassword = setting.AuthPassword;
                _vm.AuthToken = setting.AuthToken;
                // A null dictionary leaves the view model collection null rather than empty.
                _vm.Parameters = TryConvert(setting.Parameters);
                _vm.Headers = TryConvert(setting.Headers);
                _vm.SelectedContentType = setting.ContentType;
                _vm.ContentForms = TryConvert(setting.ContentForms);
                _vm.ContentText = setting.ContentText;
                _vm.AssertScript = setting.AssertScript;
                _vm.EnumerateResultByPath = setting.EnumerateResultByPath;
                _vm.DecodeXmlResult = setting.DecodeXmlResult;
                _vm.IdExpression = setting.IdExpression;
                _vm.EnableFileLogging = setting.EnableFileLogging;
                _vm.FileLoggingPath = setting.FileLoggingPath;
                _vm.IsESCloud = setting.IsESCloud;
            }

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // Headers, Parameters and ContentForms pass through the collection-to-dictionary
                // TryConvert, which drops blank keys and merges duplicates, so the saved
                // dictionaries can differ from the rows shown.
                var setting = new HttpSetting
                {
                    Url = _vm.HttpUrl,
                    Timeout = _vm.Timeout,
                    Interval = _vm.Interval,
                    Verb = _vm.SelectedHttpVerb,
                    AuthType = _vm.SelectedHttpAuthType,
                    AuthUserName = _vm.AuthUserName,
                    AuthPassword = _vm.AuthPassword,
                    AuthToken = _vm.AuthToken,
                    Headers = TryConvert(_vm.Headers),
                    Parameters = TryConvert(_vm.Parameters),
                    ContentType = _vm.SelectedContentType,
                    ContentText = _vm.ContentText,
                    ContentForms = TryConvert(_vm.ContentForms),
                    AssertScript = _vm.AssertScript,
                    EnumerateResultByPath = _vm.EnumerateResultByPath,
                    DecodeXmlResult = _vm.DecodeXmlResult,
                    IdExpression = _vm.IdExpression,
                    EnableFileLogging = _vm.EnableFileLogging,
                    FileLoggingPath = _vm.FileLoggingPath,
                    IsESCloud = _vm.IsESCloud
                };

                return this.Serialize(setting);
            }

            return null;
        }

        /// <summary>
        /// Builds a dictionary from key/value rows. Example: rows (a,1), (a,2) and (" ",x) give {a:
        /// "1;2"}, because the blank key is skipped and the two values for a are joined with a
        /// semicolon. Loading that back yields one row a = "1;2", not two rows.
        /// </summary>
        private IDictionary<string, string> TryConvert(Collection<KeyValueItem> kvpairs)
        {
            if (kvpairs == null)
            {
                return null;
            }

            // Grouping first keeps duplicate keys from making ToDictionary throw.
            return kvpairs.Where(kv => !String.IsNullOrWhiteSpace(kv.Key))
                .GroupBy(kv => kv.Key)
                .ToDictionary(g => g.Key, g => String.Join(";", g.Select(kv => kv.Value)));
        }

        /// <summary>
        /// Null input returns null; otherwise each dictionary entry becomes one KeyValueItem, in
        /// the dictionary's enumeration order.
        /// </summary>
        private ObservableCollection<KeyValueItem> TryConvert(IDictionary<string, string> parameters)
        {
            var kvpairs = parameters?
                .Select(kv => new KeyValueItem(kv));

            if (kvpairs != null)
            {
                return new ObservableCollection<KeyValueItem>(kvpairs);
            }

            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            RaiseOnSaved();
        }

        /// <summary>
        /// This handler is async void, so every failure is caught here and shown in a message box.
        /// IsBusy is set first and cleared in finally, whether the test succeeds or throws.
        /// </summary>
        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _vm.IsBusy = true;

                var sb = new StringBuilder().AppendLine("start to do http test:");
                // The task and the later AssertScript both come from this one setting,
                // deserialized from ContentString, not read from the view model.
                var setting = Deserialize<HttpSetting>(ContentString);
                var httpTask = new HttpTask(setting);

                httpTask.BindData(null);

                // run task
                var result = await httpTask.ExecuteAsync();
                var success = result.IsSuccess;

                // Each log entry is written as "Status: Message. Exception"; a null exception
                // interpolates as empty text.
                result.ToList().ForEach(log =>
                {
                    sb.AppendLine($"{log.Status}: {log.Message}. {log.Exception}");
                });

                // The response dump and the assertion happen only when the task returned data;
                // otherwise the message shows only the execution log.
                if (result.Data != null)
                {
                    var response = JsonConvert.SerializeObject(result.Data, Newtonsoft.Json.Formatting.Indented);
                    sb.AppendLine().AppendLine(">> response >>").AppendLine(response);

                    // assert
                    var assertion = httpTask.Assert(result.Data, setting.AssertScript);
                    // Combining the two results means a failing run or a failing assertion both
                    // leave success false.
                    success &= assertion.IsSuccess;

                    sb.AppendLine().AppendLine(">> assertion >>");
                    assertion.ToList().ForEach(log =>
                    {
                        sb.AppendLine($"{log.Status}: {log.Message}. {log.Exception}");
                    });
                }

                CustomMessageBox.Show(sb.ToString(), "Http Test Result", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(ex.Message, "Error on Http Test",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _vm.IsBusy = false;
            }
        }

        /// <summary>
        /// Adds four ESCloud rows, filled from the view model's ESCloudAuthority, ClientId,
        /// ClientSecret and Scope, only when Parameters exists and is empty. If any row is already
        /// there, including rows loaded from a saved setting, nothing is added.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_vm.Parameters != null)
            {
                if (_vm.Parameters.Any())
                {
                    return;
                }

                _vm.Parameters.Add(new KeyValueItem() { Key = "ESCloudAuthority", Value = _vm.ESCloudAuthority });
                _vm.Parameters.Add(new KeyValueItem() { Key = "ClientId", Value = _vm.ClientId });
                _vm.Parameters.Add(new KeyValueItem() { Key = "ClientSecret", Value = _vm.ClientSecret });
                _vm.Parameters.Add(new KeyValueItem() { Key = "Scope", Value = _vm.Scope });
            }
        }

        /// <summary>
        /// Removes the first row for each of the four ESCloud keys when one is present; a second
        /// row with the same key stays. Other rows are untouched, and a null Parameters collection
        /// means no change.
        /// </summary>
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_vm.Parameters != null)
            {
                if (_vm.Parameters.Any((k) => k.Key == "ESCloudAuthority"))
                {
                    _vm.Parameters.Remove(_vm.Parameters.Where(p => p.Key == "ESCloudAuthority").First());
                }
                if (_vm.Parameters.Any((k) => k.Key == "ClientId"))
                {
                    _vm.Parameters.Remove(_vm.Parameters.Where(p => p.Key == "ClientId").First());
                }
                if (_vm.Parameters.Any((k) => k.Key == "ClientSecret"))
                {
                    _vm.Parameters.Remove(_vm.Parameters.Where(p => p.Key == "ClientSecret").First());
                }
                if (_vm.Parameters.Any((k) => k.Key == "Scope"))
                {
                    _vm.Parameters.Remove(_vm.Parameters.Where(p => p.Key == "Scope").First());
                }
            }
        }
    }
}
