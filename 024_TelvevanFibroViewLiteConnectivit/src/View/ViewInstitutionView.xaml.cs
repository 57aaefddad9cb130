/*
 * Builds the institution detail view's XAML tree, then stores the injected view model and calls
 * its Init with this view; the view has no other code-behind logic.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;
using System.Windows.Controls;
using IView = Telvevan.Core.Presentation.IView;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// ViewInstitutionView.xaml 的交互逻辑
    /// </summary>
    public partial class ViewInstitutionView : UserControl, IView
    {
        private readonly ViewInstitutionViewModel _vm;

        public ViewInstitutionView(ViewInstitutionViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);

        }
    }
}
