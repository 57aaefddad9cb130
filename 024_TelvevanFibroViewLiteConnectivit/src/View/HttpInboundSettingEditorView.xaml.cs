/*
 * Edits an inbound HTTP listener setting that carries a single field, the content type. The view
 * model comes from the service container, is filled from a deserialized HttpListenerSetting and is
 * read back into a new one for serialization.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// HttpInboundSettingEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class HttpInboundSettingEditorView : EditorView
    {
        private HttpInboundSettingEditorViewModel _vm;

        public HttpInboundSettingEditorView(IServiceContainer container)
        {
            InitializeComponent();
            // The view model is resolved here instead of being passed in, so building this view
            // depends on the container being able to supply it.
            _vm = container.Resolve<HttpInboundSettingEditorViewModel>();
            _vm.Init(this);
        }

        internal override object OnSetContentString(string content)
        {
            // Null from Deserialize becomes a default HttpListenerSetting, so ContentType then
            // takes that default value.
            var setting = Deserialize<HttpListenerSetting>(content) ?? new HttpListenerSetting();

            if (setting != null)
            {
                _vm.ContentType = setting.ContentType;
            }

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                var setting = new HttpListenerSetting
                {
                    ContentType = _vm.ContentType
                };

                return this.Serialize(setting);
            }

            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            RaiseOnSaved();
        }
    }
}
