/*
 * Code-behind that builds the XAML content, holds ViewUserViewModel in a read-only field and
 * passes itself to Init; the class adds no behaviour of its own.
 */
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.UserManagement.ViewModel;

namespace Telvevan.FSConnect.UserManagement.View
{
    /// <summary>
    /// ViewUserView.xaml 的交互逻辑
    /// </summary>
    public partial class ViewUserView : UserControl, IView
    {
        private readonly ViewUserViewModel _vm;
        public ViewUserView(ViewUserViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }
    }
}
