/*
 * Message template list view that forwards pager page changes to the view model. A click on a
 * template's text selects that template and runs the edit command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// 交互逻辑
    /// </summary>
    public partial class MessageTemplateManagementView : UserControl, Core.Presentation.IView
    {
        MessageTemplateManagementViewModel _vm;
        public MessageTemplateManagementView(MessageTemplateManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }

        private void MessagesPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            if (_vm.PageIndexChangedCommand != null)
            {
                // Page change args are passed unchanged, and the view model command carries out
                // the page switch.
                _vm.PageIndexChangedCommand.Execute(e);
            }
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked TextBlock's Tag holds the template for its row.
            var msg = (e.Source as TextBlock).Tag as Core.Data.MessageTemplate;
            // Selection is set before EditCommand runs, so the command sees the clicked template
            // as selected.
            _vm.SelectedMessageTemplate = msg;
            _vm.EditCommand.Execute(msg);
        }
    }
}
