/*
 * Code-behind for the edit-user screen. Each institution check box is ticked on load when the view
 * model's SelectedInstitution holds its institution, and each click updates that collection
 * through HandOn, which CreateUserView also uses.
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
    /// EditUserView.xaml 的交互逻辑
    /// </summary>
    public partial class EditUserView : UserControl, IView
    {
        readonly EditUserViewModel vm;

        public EditUserView(EditUserViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            vm.Init(this);
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Handled keeps the touch from being promoted to mouse input, so the manual toggle and
            // the raised Click stand in for a mouse click.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// An institution shows ticked when the user belongs to it.
        /// </summary>
        private void Institution_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            // A null SelectedInstitution gives null here, which "== true" turns into an unticked
            // box.
            checkBox.IsChecked = vm.SelectedInstitution?.Contains(checkBox.DataContext as Telvevan.Core.Institution) == true;
        }

        private void Institution_Click(object sender, RoutedEventArgs e)
        {
            HandOn(vm.SelectedInstitution, sender as CheckBox);
        }

        /// <summary>
        /// A ticked institution joins the user's institutions; an unticked one leaves them.
        /// </summary>
        internal static void HandOn(System.Collections.Generic.ICollection<Telvevan.Core.Institution> institutions, CheckBox checkBox)
        {
            Telvevan.Core.Institution institution = checkBox.DataContext as Telvevan.Core.Institution;
            // Removing first means a ticked box never adds a second copy, while an unticked or
            // indeterminate box leaves the institution out.
            institutions.Remove(institution);
            if (checkBox.IsChecked == true)
            {
                institutions.Add(institution);
            }
        }
    }
}
