/*
 * View model for the export view; it adds nothing beyond ViewModelBase.
 */
using Telvevan.Core.Presentation;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    public class DataExportViewModel : ViewModelBase
    {
        public DataExportViewModel(Core.IServiceContainer container) : base(container)
        {
        }
    }
}
