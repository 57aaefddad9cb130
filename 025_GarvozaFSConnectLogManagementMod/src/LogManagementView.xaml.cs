/*
 * WPF control for the server log screen: the constructor builds its XAML content before handing
 * itself to the view model's Init.
 */
using System.Windows.Controls;
using Telvevan.Core.Presentation;

namespace Garvoza.FSConnect.LogManagementModule
{
    /// <summary>
    /// Interaction logic for LogManagementView.xaml
    /// </summary>
    public partial class LogManagementView : UserControl, IView
    {
        public LogManagementView(LogManagementViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);
        }
    }
}
