/*
 * Code-behind that only creates the channel editor's controls and passes itself to the view
 * model's `Init`.
 */
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// ChannelEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class ChannelEditorView : UserControl, IView
    {
        private ChannelEditorViewModel _vm;
        public ChannelEditorView(ChannelEditorViewModel vm)
        {
            InitializeComponent();
            this._vm = vm;
            _vm.Init(this);
        }
    }
}
