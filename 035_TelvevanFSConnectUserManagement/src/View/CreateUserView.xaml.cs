/*
 * Code-behind for the create-user screen. The constructor passes the view to its view model.
 * Institution check boxes add entries to, or drop them from, the view model's SelectedInstitution
 * through EditUserView.HandOn, and touch taps are turned into the same clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.UserManagement.ViewModel;

namespace Telvevan.FSConnect.UserManagement.View
{
    /// <summary>
    /// CreateUserView.xaml 的交互逻辑
    /// </summary>
    public partial class CreateUserView : UserControl, IView
    {
        private CreateUserViewModel _vm;
        public CreateUserView(CreateUserViewModel vm)
        {
            InitializeComponent();
            this._vm = vm;
            this._vm.Init(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Handling the touch stops WPF promoting it to mouse input. The box is then toggled by
            // hand, with an unset state becoming ticked, and Click is raised so the click handlers
            // run once.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// A ticked institution joins the ones the new user is created in; an unticked one leaves them.
        /// </summary>
        private void Institution_Click(object sender, RoutedEventArgs e)
        {
            EditUserView.HandOn(_vm.SelectedInstitution, sender as CheckBox);
        }
    }
}
