/*
 * Backs a popup editor for a single message template. A payload fills the fields and two
 * AvalonEdit documents, and the Ok, Debug and Cancel commands then act on what the user typed. Ok
 * and Debug both first copy the documents' text back into TemplateText and DebugText, because the
 * editors write to the documents and not to those properties. Saving creates a record when
 * TemplateID is empty and updates one otherwise, then writes an audit log entry with the outcome.
 * Changing TemplateEngine swaps the syntax highlighting definition exposed to the editor.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class MessageTemplateEditViewModel : PopupViewModel
    {
        private IMessageTemplateService _messageTemplatesService;

        /// <summary>
        /// Exposes the static list below, so every instance offers the same choices.
        /// </summary>
        public ContentTypes[] AvaliableContentTypes { get { return _types; } }
        /// <summary>
        /// Raises change notification only when the value really differs, unlike the other
        /// properties here, which notify on every set.
        /// </summary>
        public ContentTypes ContentType
        {
            get { return _type; }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    RaisePropertyChanged(() => ContentType);
                }
            }
        }

        /// <summary>
        /// Only these three content types are offered for selection.
        /// </summary>
        private static ContentTypes[] _types = new[] {
            ContentTypes.DICOM, ContentTypes.XML, ContentTypes.Excel
        };

        private ContentTypes _type;
        
        /// <summary>
        /// Setting TemplateEngine here runs its setter, so the embedded DotLiquid highlighting
        /// resource is loaded during construction and the editor starts with highlighting.
        /// </summary>
        public MessageTemplateEditViewModel(IServiceContainer container)
            : base(container)
        {
            _messageTemplatesService = container.Resolve<IMessageTemplateService>();
            _userManager = container.Resolve<IUserManager>();
            
            this.OkCommand = new RelayCommand(Ok);
            this.CancelCommand = new RelayCommand(Cancel);
            this.DebugCommand = new RelayCommand(Debug);
            Document = new TextDocument();
            DebugDocument = new TextDocument();
            TemplateEngine = TemplateEngineType.DotLiquid;
        }

        /// <summary>
        /// The template this editor was opened with, or the one returned by Create after a first
        /// save; null while a new template is unsaved.
        /// </summary>
        private MessageTemplate _messageTemplate;
        private string _templateID;

        public string TemplateID
        {
            // Prefers the held template's ID, so after a successful create the next Ok updates
            // that record instead of creating another; the backing field is read only while no
            // template is held.
            get { return _messageTemplate?.TemplateID ?? _templateID; }
            set
            {
                _templateID = value;
                OnPropertyChanged(() => TemplateID);
            }
        }

        private string _templateName;

        public string TemplateName
        {
            get { return _templateName; }
            set
            {
                _templateName = value;
                OnPropertyChanged(() => TemplateName);
            }
        }

        private string _templateText;

        public string TemplateText
        {
            get { return _templateText; }
            set
            {
                _templateText = value;
                OnPropertyChanged(() => TemplateText);
            }
        }
        private string _debugText;

        public string DebugText
        {
            get { return _debugText; }
            set
            {
                _debugText = value;
                OnPropertyChanged(() => DebugText);
            }
        }

        private TemplateEngineType _templateEngine;

        public TemplateEngineType TemplateEngine
        {
            get { return _templateEngine; }
            set
            {
                _templateEngine = value;
                // Each set reloads the highlighting, even when the engine value is unchanged.
                SetLanguageHighlight(value);
                OnPropertyChanged(() => TemplateEngine);
            }
        }

        private IEnumerable<EnumMemberViewModel> _templateEngineTypes;

        public IEnumerable<EnumMemberViewModel> TemplateEngineTypes
        {
            get
            {
                // Built on first read and cached for later reads.
                return _templateEngineTypes ?? (_templateEngineTypes = EnumDataSource.FromType<TemplateEngineType>());
            }
        }

        private string _testOutput;

        public string TestOutput
        {
            get { return _testOutput; }
            set
            {
                _testOutput = value;
                OnPropertyChanged(() => TestOutput);
            }
        }

        private ICSharpCode.AvalonEdit.Document.TextDocument _document;

        /// <summary>
        /// 文件内容
        /// </summary>
        public ICSharpCode.AvalonEdit.Document.TextDocument Document
        {
            get { return _document; }
            set
            {
                _document = value;
                OnPropertyChanged(() => Document);
            }
        }

        private ICSharpCode.AvalonEdit.Document.TextDocument _debugDocument;

        /// <summary>
        /// 文件内容
        /// </summary>
        public ICSharpCode.AvalonEdit.Document.TextDocument DebugDocument
        {
            get { return _debugDocument; }
            set
            {
                _debugDocument = value;
                OnPropertyChanged(() => DebugDocument);
            }
        }

        private IHighlightingDefinition _syntaxHighlighting;

        public IHighlightingDefinition SyntaxHighlighting
        {
            get { return _syntaxHighlighting; }
            set
            {
                _syntaxHighlighting = value;
                OnPropertyChanged(() => SyntaxHighlighting);
            }
        }

        public RelayCommand OkCommand { get; set; }

        public RelayCommand CancelCommand { get; set; }

        public RelayCommand DebugCommand { get; set; }

        private IUserManager _userManager;
        protected override void OnSetpayload(object payload)
        {
            // Any other payload, including null, is ignored and leaves the fields empty, so
            // TemplateID stays empty and a later save takes the create path.
            if (payload != null && payload is MessageTemplate)
            {
                _messageTemplate = payload as MessageTemplate;
                TemplateID = _messageTemplate.TemplateID;
                TemplateName = _messageTemplate.TemplateName;
                TemplateText = _messageTemplate.TemplateText;
                DebugText = _messageTemplate.DebugText;
                TemplateEngine = _messageTemplate.TemplateEngine;
                // The editors are bound to these documents, so the loaded text is copied into
                // them; null text becomes an empty string.
                Document.Text = TemplateText ?? string.Empty;
                DebugDocument.Text = DebugText ?? string.Empty;
                ContentType = _messageTemplate.ContentType;
            }
        }

        /// <summary>
        /// Shows the success notice only when SaveTemplate returns true, since failures are already
        /// reported inside SaveTemplate; the popup is not closed here in either case.
        /// </summary>
        private async void Ok()
        {
            if (await SaveTemplate())
            {
                ShowNotification(NotificationType.Info, Telvevan.FSConnect.Localization.Resources.Save_Succeed);
            }
        }

        private void Cancel()
        {
            if (ViewContainer != null)
            {
                // Clears the container's payload and then closes it, without saving anything.
                ViewContainer.Payload = null;
                ViewContainer.Close();
            }
        }

        private async Task<bool> SaveTemplate()
        {
            // Pulls the edited text out of the editor documents first, because the validation and
            // the saved record both read these properties.
            TemplateText = Document.Text;
            DebugText = DebugDocument.Text;
            // An empty name and an empty template body both stop the save here with the same
            // warning, before IsBusy is set.
            if (string.IsNullOrEmpty(TemplateName) || string.IsNullOrEmpty(TemplateText))
            {
                ShowNotification(NotificationType.Notice, "Warning", "Template Name must be provided!");
                return false;
            }

            IsBusy = true;
            try
            {
                // A fresh object is built from the form instead of changing the held template; the
                // update branch copies identity and creation time onto it.
                var template = new MessageTemplate
                {
                    TemplateName = TemplateName,
                    TemplateText = TemplateText,
                    DebugText = DebugText,
                    TemplateEngine = TemplateEngine,
                    ContentType = ContentType,
                    IsDeleted = false
                };

                AuditLog log = new AuditLog
                {
                    Operate = $"创建消息模板,消息模板名称:{template.TemplateName},消息模板引擎:{template.TemplateEngine}",
                    Place = "消息模板管理"
                };
                bool succeeded;
                // Example: a new dialog has no held template and no ID, so it creates; after that
                // create, TemplateID returns the result's ID and the next save updates.
                if (string.IsNullOrEmpty(TemplateID))
                {
                    //Create
                    template.TemplateID = Guid.NewGuid().ToString();
                    // The ID is generated on the client before the call; success requires the
                    // service to return a template with a non-empty ID.
                    var result = await _messageTemplatesService.Create(template);
                    _messageTemplate = result;
                    succeeded = result != null && !string.IsNullOrEmpty(result.TemplateID);
                    log.Result = succeeded ? "成功" : "失败";
                }
                else
                {
                    //Update
                    template.TemplateID = _messageTemplate.TemplateID;
                    template.CreatedAt = _messageTemplate.CreatedAt;
                    var updated = await _messageTemplatesService.Update(template);
                    // Replaces the create wording set above with edit wording for the audit entry.
                    log.Operate = $"编辑消息模板,消息模板名称:{template.TemplateName},消息模板引擎:{template.TemplateEngine}";
                    succeeded = updated;
                    log.Result = updated ? "成功" : "失败";
                }
                // Written for both success and failure outcomes, but not when a service call
                // throws, since the catch skips this line.
                await _userManager.CreateAuditLog(log);
                // The return value reflects the outcome, as does the audit log's Result.
                return succeeded;
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
                return false;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Renders the template against the debug text without saving anything; the result, or the
        /// full exception text, goes to TestOutput, so errors appear in the output pane and not as
        /// a notification.
        /// </summary>
        private async void Debug()
        {
            IsBusy = true;
            try
            {
                TemplateText = Document.Text;
                DebugText = DebugDocument.Text;
                TestOutput = await MessageTemplateParser.ParseAsync(DebugText, TemplateText, TemplateEngine);
            }
            catch (Exception ex)
            {
                TestOutput = ex.ToString();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Engine values other than these two leave the current highlighting unchanged.
        /// </summary>
        private void SetLanguageHighlight(TemplateEngineType value)
        {
            switch (value)
            {
                case TemplateEngineType.DotLiquid:
                    SetDotliquidHighlightDefinition();
                    break;
                case TemplateEngineType.CSharp:
                    SetCSharpHighlightDefinition();
                    break;
            }
        }

        private void SetDotliquidHighlightDefinition()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name is the assembly name plus a fixed suffix, so renaming the assembly
            // or moving the embedded file changes what is looked up.
            var resourceName = assembly.GetName().Name + ".Resource.Dotliquid.xshd";
            using (Stream s = assembly.GetManifestResourceStream(resourceName))
            using (XmlTextReader reader = new XmlTextReader(s))
            {
                XshdSyntaxDefinition xshd = HighlightingLoader.LoadXshd(reader);
                // The XSHD definition is parsed and then compiled with the global manager as
                // resolver, so it can refer to definitions registered there.
                SyntaxHighlighting = HighlightingLoader.Load(xshd, HighlightingManager.Instance);
            }
        }

        private void SetCSharpHighlightDefinition()
        {
            // Uses the built-in definition registered as "C#"; if none has that name,
            // SyntaxHighlighting becomes null and no highlighting is shown.
            SyntaxHighlighting = HighlightingManager.Instance.HighlightingDefinitions.FirstOrDefault(x => x.Name == "C#");
        }
    }
}
