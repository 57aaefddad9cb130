/*
 * Popup view model that turns a payload of DataManagementview records into DataGridModel rows for
 * a grid, with a page size that starts at 20.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.Module;

namespace Telvevan.FSConnect.PPEManagement.ViewModel
{
    public class PPEExamDataViewModel : PopupViewModel
    {
        private ObservableCollection<DataGridModel> _dataGridItems;
        private double pageSize;
        public PPEExamDataViewModel(IServiceContainer container) : base(container)
        {
            this.DataGridItems = new ObservableCollection<DataGridModel>();
            // Set through the property, so a change notification is raised.
            this.PageSize = 20;
        }

        protected override void OnSetpayload(object payload)
        {
            // Any other payload, null included, fails this test and leaves the current rows
            // unchanged.
            if (payload is IEnumerable<DataManagementview>)
            {
                var item = payload as IEnumerable<DataManagementview>;
                // The collection constructor runs the lazy iterator once, making one row per
                // record: three records give three rows.
                this.DataGridItems = new ObservableCollection<DataGridModel>(ToDataGridModel(item));
                this.RaisePropertyChanged(nameof(DataGridItems));
            }
        }

        /// <summary>
        /// Returns an empty sequence for a null input instead of throwing.
        /// </summary>
        private IEnumerable<DataGridModel> ToDataGridModel(IEnumerable<DataManagementview> dataexportview)
        {
            if (dataexportview != null)
            {
                foreach (var item in dataexportview)
                {
                    yield return ToDataGridModel(item);
                }
            }
        }

        private DataGridModel ToDataGridModel(DataManagementview d)
        {
            // Each row gets the shared service container together with its own record.
            return new DataGridModel(this._container, d);
        }

        public ObservableCollection<DataGridModel> DataGridItems { get => _dataGridItems; set { _dataGridItems = value; RaisePropertyChanged(nameof(DataGridItems)); } }

        public double PageSize { get => pageSize; 
            set 
            { 
                pageSize = value; 
                RaisePropertyChanged(nameof(PageSize)); 
            } 
        }
    }
}
