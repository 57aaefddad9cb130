/*
 * Code-behind for the setup screen: it hands itself to the injected view model when built, and it
 * stops repeated clicks on a button from getting through.
 */
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using System.Threading;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for SetupView.xaml
    /// </summary>
    public partial class SetupView : UserControl, IView
    {
        public SetupView(SetupViewModel viewmodel)
        {
            InitializeComponent();
            // Init runs after InitializeComponent, so the view model receives a view whose XAML
            // elements already exist.
            viewmodel.Init(this);
        }

        private void RadButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Thread.Sleep(1000);
            // When ClickCount is 2 or more, the event is marked handled and goes no further; this
            // check runs only after the one-second sleep.
            if (e.ClickCount >= 2)
            {
                e.Handled = true;
            }
        }
    }
}
