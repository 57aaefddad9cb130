/*
 * Code-behind for the patient editing view. It builds the XAML content, then hands itself to the
 * view model through Init.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.Resources;

namespace Telvevan.FibroViewLite.Desktop.View
{
	/// <summary>
	/// Interaction logic for EditPatientView.xaml
	/// </summary>
	public partial class EditPatientView : IView
	{
        public EditPatientView(EditPatientViewModel vm)
        {
            InitializeComponent();

            vm.Init(this);
        }
	}
}
