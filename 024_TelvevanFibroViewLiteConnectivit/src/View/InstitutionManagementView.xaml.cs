/*
 * Hosts the institution management screen: the constructor builds the XAML tree, stores the
 * injected view model and passes itself to Init, and pager page changes go to that view model's
 * command.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using IView = Telvevan.Core.Presentation.IView;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    ///     Interaction logic for InstitutionManagementView.xaml
    /// </summary>
    public partial class InstitutionManagementView : UserControl, IView
    {
        private readonly InstitutionManagementViewModel _vm;

        public InstitutionManagementView(InstitutionManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }

        private void MessagesPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            // When the command is null the page change is ignored; otherwise the event args become
            // the command parameter.
            _vm.PageIndexChangedCommand?.Execute(e);
        }
    }
}
