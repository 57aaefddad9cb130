/*
 * View that takes its view model from the caller and passes itself to the model's Init, so the
 * model can reach this view.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// 交互逻辑
    /// </summary>
    public partial class MessageEditView : UserControl, IView
    {
        MessageEditViewModel _vm;
        public MessageEditView(MessageEditViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }
    }
}
