/*
 * Holds the editable settings of an HTTP connection, covering the request, its authentication,
 * body, timing, result handling and file logging. The choice lists are built lazily from the Model
 * enums and cached, and the key-value collections start empty on first read. Most setters compare
 * the new value with the current one and raise a change only when it differs; IsESCloud goes
 * through SetProperty instead. The ES Cloud authority, client id, secret and scope are not stored
 * in fields; they are read from configuration on each access.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.Localization;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class HttpSettingEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Starting values for a new editor: _interval begins at 60 and _timeout at 20 until a
        /// binding assigns something else.
        /// </summary>
        private const int DefaultInterval = 60;
        private const int DefaultTimeout = 20;
        private string _httpUrl;
        private Model.HttpVerbs _selectedHttpVerb;
        private IEnumerable<EnumMemberViewModel> _availableHttpVerbs;
        private Model.HttpAuthTypes _selectedHttpAuthType;
        private IEnumerable<EnumMemberViewModel> _availableHttpAuthTypes;
        private string _authUserName;
        private string _authPassword;
        private string _authToken;
        private ObservableCollection<KeyValueItem> _parameters;
        private ObservableCollection<KeyValueItem> _headers;
        private Model.ContentTypes _selectedContentType;
        private IEnumerable<EnumMemberViewModel> _availableContentTypes;
        private string _contentText;
        private ObservableCollection<KeyValueItem> _contentForms;
        private string _assertScript;
        private string _enumerateResultByPath;
        private bool _decodeXmlResult;
        private string _idExpression;
        /// <summary>
        /// Nullable, so the timeout can also hold no value; it starts at DefaultTimeout.
        /// </summary>
        private int? _timeout = DefaultTimeout;
        private int _interval = DefaultInterval;
        private bool _enableFileLogging;
        private string _fileLoggingPath;
        private bool isESCloud;

        /// <summary>
        /// Http连接服务设置构造函数
        /// </summary>
        /// <param name="container">服务容器实例</param>
        public HttpSettingEditorViewModel(IServiceContainer container)
            : base(container)
        {
            // Kept for the ES Cloud getters; the null-conditional call leaves it null when no
            // container is given.
            _configuration = container?.Resolve<IConfiguration>();
        }

        /// <summary>
        /// ESCloud授权设置
        /// </summary>
        public string ESCloudAuthority
        {
            // Read from configuration on every access, with no setter and no change notification.
            // Each key is the ESCloudAuthoritySetting prefix followed by the property's own name.
            get { return _configuration.GetValue<string>("ESCloudAuthoritySetting.ESCloudAuthority"); }
        }

        public string ClientId
        {
            get { return _configuration.GetValue<string>("ESCloudAuthoritySetting.ClientId"); }
        }

        /// <summary>
        /// Comes from configuration like the other ES Cloud values; the editor cannot change it.
        /// </summary>
        public string ClientSecret
        {
            get { return _configuration.GetValue<string>("ESCloudAuthoritySetting.ClientSecret"); }
        }

        public string Scope
        {
            get { return _configuration.GetValue<string>("ESCloudAuthoritySetting.Scope"); }
        }

        /// <summary>
        /// http请求方法
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableHttpVerbs => _availableHttpVerbs ?? (_availableHttpVerbs = EnumDataSource.FromType<Model.HttpVerbs>());

        /// <summary>
        /// http授权类型
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableHttpAuthTypes => _availableHttpAuthTypes ?? (_availableHttpAuthTypes = EnumDataSource.FromType<Model.HttpAuthTypes>());

        /// <summary>
        /// 内容类型
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableContentTypes => _availableContentTypes ?? (_availableContentTypes = EnumDataSource.FromType<Model.ContentTypes>());

        /// <summary>
        /// 请求参数
        /// </summary>
        public ObservableCollection<KeyValueItem> Parameters
        {
            // Created empty on first read, so a bound grid always gets a collection to add rows
            // to; the setter raises a change only when a different instance is assigned.
            get { return _parameters ?? (_parameters = new ObservableCollection<KeyValueItem>()); }

            set
            {
                if (_parameters != value)
                {
                    _parameters = value;
                    OnPropertyChanged("Parameters");
                }
            }
        }

        /// <summary>
        /// Http请求头参数
        /// </summary>
        public ObservableCollection<KeyValueItem> Headers
        {
            // Same lazy creation and reference check as Parameters, on a separate collection.
            get { return _headers ?? (_headers = new ObservableCollection<KeyValueItem>()); }

            set
            {
                if (_headers != value)
                {
                    _headers = value;
                    OnPropertyChanged("Headers");
                }
            }
        }

        /// <summary>
        /// 内容(表单参数)
        /// </summary>
        public ObservableCollection<KeyValueItem> ContentForms
        {
            // Holds form fields for the body, kept apart from the ContentText string, which stores
            // text content.
            get { return _contentForms ?? (_contentForms = new ObservableCollection<KeyValueItem>()); }

            set
            {
                if (_contentForms != value)
                {
                    _contentForms = value;
                    OnPropertyChanged("ContentForms");
                }
            }
        }

        /// <summary>
        /// 当前选择的http请求方法
        /// </summary>
        public Model.HttpVerbs SelectedHttpVerb
        {
            get
            {
                return _selectedHttpVerb;
            }

            set
            {
                // Enum setters compare values, so reselecting the current verb raises nothing.
                if (_selectedHttpVerb != value)
                {
                    _selectedHttpVerb = value;
                    OnPropertyChanged("SelectedHttpVerb");
                }
            }
        }

        /// <summary>
        /// 当前选择的http授权类型
        /// </summary>
        public Model.HttpAuthTypes SelectedHttpAuthType
        {
            get
            {
                return _selectedHttpAuthType;
            }

            set
            {
                if (_selectedHttpAuthType != value)
                {
                    // The selected auth type is stored on its own; the user name, password and
                    // token below stay as they were when it changes.
                    _selectedHttpAuthType = value;
                    OnPropertyChanged("SelectedHttpAuthType");
                }
            }
        }

        /// <summary>
        /// Http授权用户名
        /// </summary>
        public string AuthUserName
        {
            get
            {
                return _authUserName;
            }

            set
            {
                if (_authUserName != value)
                {
                    _authUserName = value;
                    OnPropertyChanged("AuthUserName");
                }
            }
        }

        /// <summary>
        /// Http授权密码
        /// </summary>
        public string AuthPassword
        {
            get
            {
                return _authPassword;
            }

            set
            {
                if (_authPassword != value)
                {
                    _authPassword = value;
                    OnPropertyChanged("AuthPassword");
                }
            }
        }

        /// <summary>
        /// Http授权鉴权Token
        /// </summary>
        public string AuthToken
        {
            get
            {
                return _authToken;
            }

            set
            {
                if (_authToken != value)
                {
                    _authToken = value;
                    OnPropertyChanged("AuthToken");
                }
            }

        }

        /// <summary>
        /// 当前选择的Http内容类型
        /// </summary>
        public Model.ContentTypes SelectedContentType
        {
            get
            {
                return _selectedContentType;
            }

            set
            {
                if (_selectedContentType != value)
                {
                    _selectedContentType = value;
                    OnPropertyChanged("SelectedContentType");
                }
            }
        }

        /// <summary>
        /// 文本内容
        /// </summary>
        public string ContentText
        {
            get
            {
                return _contentText;
            }

            set
            {
                if (_contentText != value)
                {
                    _contentText = value;
                    OnPropertyChanged("ContentText");
                }
            }
        }

        /// <summary>
        /// 超时设置
        /// </summary>
        public int? Timeout
        {
            get
            {
                return _timeout;
            }

            set
            {
                // Nullable comparison is lifted: null against 20 counts as a change, while null
                // against null does not.
                if (_timeout != value)
                {
                    _timeout = value;
                    OnPropertyChanged("Timeout");
                }
            }
        }

        /// <summary>
        /// http地址
        /// </summary>
        public string HttpUrl
        {
            get
            {
                return _httpUrl;
            }

            set
            {
                if (_httpUrl != value)
                {
                    _httpUrl = value;
                    OnPropertyChanged("HttpUrl");
                }
            }
        }

        /// <summary>
        /// 通信间隔时间
        /// </summary>
        public int Interval
        {
            get
            {
                return _interval;
            }

            set
            {
                // The comparison means assigning the current interval again, e.g. 60 onto the
                // default, raises no change.
                if (_interval != value)
                {
                    _interval = value;
                    OnPropertyChanged("Interval");
                }
            }
        }

        /// <summary>
        /// 断言脚本
        /// </summary>
        public string AssertScript
        {
            get
            {
                return _assertScript;
            }

            set
            {
                if (_assertScript != value)
                {
                    _assertScript = value;
                    OnPropertyChanged("AssertScript");
                }
            }
        }

        /// <summary>
        /// 枚举列表格式结果
        /// </summary>
        public string EnumerateResultByPath
        {
            get
            {
                return _enumerateResultByPath;
            }

            set
            {
                if (_enumerateResultByPath != value)
                {
                    _enumerateResultByPath = value;
                    OnPropertyChanged("EnumerateResultByPath");
                }
            }
        }

        /// <summary>
        /// 解码xml命令结果
        /// </summary>
        public bool DecodeXmlResult
        {
            get
            {
                return _decodeXmlResult;
            }

            set
            {
                // A bool setter raises only on a real flip from false to true or back.
                if (_decodeXmlResult != value)
                {
                    _decodeXmlResult = value;
                    OnPropertyChanged("DecodeXmlResult");
                }
            }
        }

        /// <summary>
        /// ID表达式
        /// </summary>
        public string IdExpression
        {
            get
            {
                return _idExpression;
            }

            set
            {
                if (_idExpression != value)
                {
                    _idExpression = value;
                    OnPropertyChanged("IdExpression");
                }
            }
        }

        /// <summary>
        /// 是否启动文件日志
        /// </summary>
        public bool EnableFileLogging
        {
            get
            {
                return _enableFileLogging;
            }

            set
            {
                if (_enableFileLogging != value)
                {
                    _enableFileLogging = value;
                    OnPropertyChanged("EnableFileLogging");
                }
            }
        }

        /// <summary>
        /// 文件日志保存路径
        /// </summary>
        public string FileLoggingPath
        {
            get
            {
                return _fileLoggingPath;
            }

            set
            {
                if (_fileLoggingPath != value)
                {
                    _fileLoggingPath = value;
                    OnPropertyChanged("FileLoggingPath");
                }
            }
        }

        /// <summary>
        /// 是否为ES Cloud服务
        /// </summary>
        public bool IsESCloud
        {
            get => isESCloud;
            // Unlike the other properties, this one goes through the base SetProperty helper, with
            // the field passed by ref.
            set => SetProperty(ref isESCloud, value);
        }
    }
}
