using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for QuartzTaskView.xaml
    /// </summary>
    public partial class QuartzTaskView : UserControl, IView
    {
        private readonly QuartzTaskViewModel _vm;

        /// <summary>
        /// Shows the task grid with its create, edit, start, stop and refresh actions. The view model
        /// receives this view through Init and supplies the grid's content.
        /// </summary>
        public QuartzTaskView(QuartzTaskViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }
    }
}
