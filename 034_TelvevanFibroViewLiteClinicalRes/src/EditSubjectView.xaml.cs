using Telvevan.Core.Presentation;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public partial class EditSubjectView : UserControl, IView
    {
        private EditSubjectViewModel _vm;
        public EditSubjectView(EditSubjectViewModel vm)
        {
            InitializeComponent();
            // The view model is initialized with this view as soon as the view is created.
            _vm = vm;       
            vm.Init(this);
        }
    }
}
