/*
 * Code-behind for the home screen; it only loads its XAML layout and takes no view model or state.
 */
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows.Controls;
using System.Windows.Resources;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// HomeView.xaml 的交互逻辑
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            this.InitializeComponent();
        }
    }
}
