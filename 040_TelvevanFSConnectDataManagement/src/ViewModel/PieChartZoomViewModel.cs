/*
 * Backs a zoomed pie chart popup. When the popup receives a collection of PieSerise items as its
 * payload, it switches IsZoom on and publishes a copy of the items through PieChartItemSource.
 * Both properties raise change notifications so bound views refresh. A payload of any other type
 * is ignored and leaves both properties as they were.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroView.ChartsPlugin.Models;
using System.Collections.ObjectModel;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    public class PieChartZoomViewModel : PopupViewModel
    {
        private ObservableCollection<PieSerise> pieChartItemSource;
        private bool isZoom;
        public PieChartZoomViewModel(IServiceContainer container) : base(container)
        {

        }

        protected override void OnSetpayload(object payload)
        {
            if (payload is ObservableCollection<PieSerise>)
            {
               IsZoom = true;
                ObservableCollection<PieSerise> tempPie = (ObservableCollection<PieSerise>)payload;             
                // Wraps the items in a new collection, so later adds or removes on the caller's
                // collection do not reach this list, while the PieSerise objects themselves are
                // shared.
                PieChartItemSource = new ObservableCollection<PieSerise>(tempPie);          
            }
        }

        public ObservableCollection<PieSerise> PieChartItemSource
        {
            get
            {
                return this.pieChartItemSource;
            }
            set
            {
                this.pieChartItemSource = value;
                RaisePropertyChanged("PieChartItemSource");
            }
        }

        public bool IsZoom
        {
            get
            {
                return this.isZoom;
            }
            set
            {
                this.isZoom = value;
                RaisePropertyChanged("IsZoom");
            }
        }
    }
}
