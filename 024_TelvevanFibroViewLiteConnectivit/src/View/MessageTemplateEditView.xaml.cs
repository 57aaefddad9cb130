/*
 * Edit view for a message template that stores its injected view model and calls Init(this), so
 * the view model can work with this view.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// 交互逻辑
    /// </summary>
    public partial class MessageTemplateEditView : UserControl, IView
    {
        MessageTemplateEditViewModel _vm;
        public MessageTemplateEditView(MessageTemplateEditViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }
    }
}
