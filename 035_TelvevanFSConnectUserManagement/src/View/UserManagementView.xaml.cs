/*
 * Code-behind for the user management screen: it builds the XAML content, keeps the view model and
 * calls its Init with the view, adding no behaviour of its own.
 */
using System.Windows.Controls;

using Telvevan.Core.Acl;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.UserManagement.ViewModel;


namespace Telvevan.FSConnect.UserManagement.View
{
    /// <summary>
    /// UserManagementView.xaml 的交互逻辑
    /// </summary>
    public partial class UserManagementView : UserControl, IView
    {
        readonly UserManagementViewModel _vm;

        public UserManagementView(UserManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }
    }
}
