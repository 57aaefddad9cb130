/*
 * Builds the registration control's XAML content, keeps the given view model and passes this
 * control to its Init.
 */
using System.Windows;
using Telvevan.Core.Presentation;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.ViewModel;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// RegistrationView.xaml 的交互逻辑
    /// </summary>
    public partial class RegistrationView : UserControl, IView
    {
        public RegistrationView(RegistrationViewModel vm)
        {
            this.InitializeComponent();

            this._vm = vm;
            // Runs after InitializeComponent, so Init receives a fully built control.
            vm.Init(this);
        }

        #region private properties
        private RegistrationViewModel _vm; 

        #endregion
    }
}
