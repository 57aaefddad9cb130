/*
 * Code-behind for the server report template grid. It passes itself to its view model and
 * subscribes to the view model's ColumnFilterChanged event, which turns a property grid filter
 * text into a single distinct-value filter on the IndicationVersion column.
 */
using System;
using System.Windows;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telerik.Windows.Controls.Data.PropertyGrid;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// ConfigureReportTemplateForServerView.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigureReportTemplateForServerView : IView
    {
        private readonly ConfigReportTmplForServerViewModel _viewModel;

        public ConfigureReportTemplateForServerView(ConfigReportTmplForServerViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _viewModel.Init(this);
            _viewModel.ColumnFilterChanged += ColumnFilterChanged;
        }

        /// <summary>
        /// 适应性版本化 Filter改变事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ColumnFilterChanged(object sender, PropertyGridFilteringEventArgs e)
        {
            var filterText = e?.FilterText;
            // Empty text cancels the filtering and leaves the column filter as it is.
            if (string.IsNullOrEmpty(filterText))
            {
                e.Cancel = true;

                return;
            }

            // The text is matched to an IndicationVersion member name in any casing; numeric text
            // also parses, even when no member has that value, and other text cancels.
            if (!Enum.TryParse(filterText, ignoreCase: true, result: out IndicationVersion value))
            {
                e.Cancel = true;

                return;
            }

            var column = this.radGridView.Columns[nameof(ReportTemplateModelV1.IndicationVersion)];
            var countryFilter = column.ColumnFilterDescriptor;
            // The distinct filter is replaced while notifications are suspended, so the grid
            // refilters once, on this value alone, rather than after the clear and again after the
            // add.
            this.Dispatcher.Invoke(() =>
            {
                countryFilter.SuspendNotifications();
                countryFilter.DistinctFilter.Clear();
                countryFilter.DistinctFilter.AddDistinctValue(value);
                countryFilter.ResumeNotifications();
            });
        }
    }
}
