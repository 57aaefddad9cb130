// Stand-in for Telerik UI for WPF (not served by any registry): the RadGridView columns. GridViewColumn is a WPF
// DataGrid template column (Header, CellTemplate, UniqueName, a header style and a column filter);
// GridViewDataColumn shows, edits and sorts the member its DataMemberBinding names when no template is given.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public class GridViewColumn : DataGridTemplateColumn
    {
        public static readonly DependencyProperty HeaderCellStyleProperty =
            DependencyProperty.Register(nameof(HeaderCellStyle), typeof(Style), typeof(GridViewColumn),
                new PropertyMetadata(null, (d, e) => ((GridViewColumn)d).HeaderStyle = e.NewValue as Style));

        private string _uniqueName;
        private readonly ColumnFilterDescriptor _filter = new ColumnFilterDescriptor();

        /// <summary>The name the grid's Columns indexer finds the column by.</summary>
        public virtual string UniqueName
        {
            get => _uniqueName;
            set => _uniqueName = value;
        }

        public Style HeaderCellStyle
        {
            get => (Style)GetValue(HeaderCellStyleProperty);
            set => SetValue(HeaderCellStyleProperty, value);
        }

        public bool IsFilterable { get; set; } = true;

        public IColumnFilterDescriptor ColumnFilterDescriptor => _filter;

        internal ColumnFilterDescriptor Filter => _filter;

        /// <summary>The value the column shows for an item (used for filtering and export).</summary>
        internal virtual object GetCellValue(object item)
        {
            return null;
        }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        private Binding _dataMemberBinding;

        public Binding DataMemberBinding
        {
            get => _dataMemberBinding;
            set
            {
                _dataMemberBinding = value;
                SortMemberPath = value?.Path?.Path;
                CanUserSort = value != null;
            }
        }

        public override string UniqueName
        {
            get => base.UniqueName ?? _dataMemberBinding?.Path?.Path;
            set => base.UniqueName = value;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null || CellTemplateSelector != null || _dataMemberBinding == null)
                return base.GenerateElement(cell, dataItem);
            var text = new TextBlock { Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
            text.SetBinding(TextBlock.TextProperty, CopyBinding(BindingMode.OneWay));
            return text;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            if (CellEditingTemplate != null || CellEditingTemplateSelector != null || _dataMemberBinding == null)
                return base.GenerateEditingElement(cell, dataItem);
            var box = new TextBox();
            box.SetBinding(TextBox.TextProperty, CopyBinding(BindingMode.TwoWay));
            return box;
        }

        internal override object GetCellValue(object item)
        {
            if (item == null || _dataMemberBinding == null)
                return null;
            // The binding is evaluated on a detached element, so converters and string formats apply as on screen.
            var probe = new ContentControl { DataContext = item };
            probe.SetBinding(ContentControl.ContentProperty, CopyBinding(BindingMode.OneTime));
            return probe.Content;
        }

        private Binding CopyBinding(BindingMode mode)
        {
            var b = _dataMemberBinding;
            return new Binding
            {
                Path = b.Path,
                Converter = b.Converter,
                ConverterParameter = b.ConverterParameter,
                ConverterCulture = b.ConverterCulture,
                StringFormat = b.StringFormat,
                TargetNullValue = b.TargetNullValue,
                FallbackValue = b.FallbackValue,
                Mode = mode,
                UpdateSourceTrigger = mode == BindingMode.TwoWay ? UpdateSourceTrigger.LostFocus : UpdateSourceTrigger.Default,
            };
        }
    }
}
