/*
 * Builds the activation screen from its XAML, then hands the view to the supplied view model's
 * Init so the two are linked at construction.
 */
using System.Windows.Controls;

using ActivationViewModel = Telvevan.FibroViewLite.Desktop.ViewModel.ActivationViewModel;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// ActivationView.xaml 的交互逻辑
    /// </summary>
    public partial class ActivationView : UserControl, IView
    {
        public ActivationView(ActivationViewModel vm)
        {
            this.InitializeComponent();
            vm.Init(this);
        }
    }
}
