/*
 * Code-behind that only loads the comments script editing view from XAML; it takes no view model.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.ViewModel;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// CommentsScriptEditView.xaml 的交互逻辑
    /// </summary>
    public partial class CommentsScriptEditView
    {
        public CommentsScriptEditView()
        {
            this.InitializeComponent();


        }

    }
}
