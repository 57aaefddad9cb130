/*
 * Code-behind for the password reset screen: it builds the XAML content, keeps the view model in a
 * field and passes itself to ResetPasswordViewModel.Init.
 */
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.UserManagement.ViewModel;

namespace Telvevan.FSConnect.UserManagement.View
{
    /// <summary>
    /// ResetPasswordView.xaml 的交互逻辑
    /// </summary>
    public partial class ResetPasswordView : UserControl, IView
    {
        readonly ResetPasswordViewModel _vm;

        public ResetPasswordView(ResetPasswordViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }
    }
}
