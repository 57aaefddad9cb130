/*
 * WPF code-behind for a patient-binding view. It passes itself to its view model when constructed,
 * then forwards link clicks and pager page changes to that view model.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// BindPatientView.xaml 的交互逻辑
    /// </summary>
    public partial class BindPatientView : UserControl, IView
    {
        BindPatientViewModel _viewmodel;
        public BindPatientView(BindPatientViewModel viewmodel)
        {
            InitializeComponent();
            this._viewmodel = viewmodel;
            _viewmodel.Init(this);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            _viewmodel.CreatePatient();
        }

        private void patientsPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            // The pager's event args become the command parameter, and the change is ignored while
            // no command is set.
            _viewmodel.PageIndexChangedCommand?.Execute(e);
        }
    }
}
