using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for NewChannelView.xaml
    /// </summary>
    public partial class NewChannelView : UserControl, IView
    {
        public NewChannelView(NewChannelViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);
            // A new channel view starts in create mode. Callers switch it to update mode with
            // SetVisible(false).
            SetVisible(true);
        }

        /// <summary>
        /// Exactly one of the Create and Update buttons is visible at a time. Both sit in the same
        /// grid cell.
        /// </summary>
        public void SetVisible(bool isCreateButtonVisible)
        {
            if(isCreateButtonVisible)
            {
                this.btnCreate.Visibility = System.Windows.Visibility.Visible;
                this.btnUpdate.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                this.btnCreate.Visibility = System.Windows.Visibility.Hidden;
                this.btnUpdate.Visibility = System.Windows.Visibility.Visible;

            }
        }
    }
}
