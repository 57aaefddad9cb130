/*
 * Code-behind for a user control whose Refresh method re-pushes its bound DataContext value from
 * the binding source into the control.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    public partial class ChannelCounter : UserControl
    {
        public ChannelCounter()
        {
            InitializeComponent();
        }
        public void Refresh()
        {
            // The lookup returns null when DataContext is set directly rather than bound, so
            // Refresh then does nothing; UpdateTarget re-reads the source value.
            var binding=this.GetBindingExpression(UserControl.DataContextProperty);
            if(binding!=null)
            {
                binding.UpdateTarget();
            }
        }
    }
}
