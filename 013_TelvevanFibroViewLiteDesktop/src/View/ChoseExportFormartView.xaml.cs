/*
 * Code-behind for the export format choice view: it loads the XAML, stores the view model and
 * passes itself to the view model's Init, with no further logic.
 */
using System.Windows;
using Telvevan.QRCode;
using Telvevan.Core.SystemInfo;
using Telvevan.Core.Presentation;
using Telvevan.Core.Acl;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.Model;
using ZXing;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// ChoseExportFormartView.xaml
    /// </summary>
    public partial class ChoseExportFormartView : IView
    {
        private readonly ChoseExportFormartViewModel vm;
        public ChoseExportFormartView(ChoseExportFormartViewModel vm)
        {

            InitializeComponent();
            this.vm = vm;
            // Init runs after InitializeComponent, so the view model receives a view whose named
            // elements already exist.
            this.vm.Init(this);
        }
    }
}
