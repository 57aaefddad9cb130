/*
 * Code-behind for the patient detail screen; its constructor only loads the XAML layout, and no
 * view model or handler is attached in this code.
 */
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Messaging;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// PatientDetailView.xaml 的交互逻辑
    /// </summary>
    public partial class PatientDetailView : UserControl
    {
        public PatientDetailView()
        {
            this.InitializeComponent();
        }
    }
}
