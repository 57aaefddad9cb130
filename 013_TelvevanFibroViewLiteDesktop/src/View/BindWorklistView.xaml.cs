/*
 * Code-behind that builds the worklist binding view from XAML, keeps its view model in a field and
 * passes itself to the view model's Init.
 */
using System.Windows;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// 绑定到工作列表 UI
    /// </summary>
    public partial class BindWorklistView : IView
    {
        BindWorklistViewModel _viewModel;

        /// <summary>
        /// 绑定到工作列表 UI
        /// </summary>
        public BindWorklistView(BindWorklistViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _viewModel.Init(this);
        }

        private void RadGridView_Loaded(object sender, RoutedEventArgs e)
        {
            
        }
    }

}
