/*
 * Screen view model that only hands the service container to ViewModelBase and adds no state or
 * commands of its own.
 */
using Telvevan.Core.Presentation;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;


namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ScoreFormulaViewModel : ViewModelBase
    {

        public ScoreFormulaViewModel(Core.IServiceContainer container) : base(container)
        {
        }

    }
}
