/*
 * Code-behind for the expression template screen; the constructor builds the XAML, keeps the view
 * model and passes it this view through Init.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.ViewModel;

namespace Telvevan.FSConnect.DataManagement.View
{


    public partial class ExpressionTempleteView : IView
    {


        private ExpressionTempleteViewModel _vm;
        public ExpressionTempleteView(ExpressionTempleteViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);      
            
        }
    }
}
