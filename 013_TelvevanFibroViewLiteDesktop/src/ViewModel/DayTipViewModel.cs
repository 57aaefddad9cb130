/*
 * Defines a view model that only passes its service container to ViewModelBase and adds no state
 * or behaviour of its own.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.DataManagement;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class DayTipViewModel : ViewModelBase
    {
        public DayTipViewModel(IServiceContainer container)
           : base(container)
        { 
        }
    }
}
