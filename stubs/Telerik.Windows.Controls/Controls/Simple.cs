// Stand-in for Telerik UI for WPF (not served by any registry): RadListBox, RadDatePicker and
// LayoutTransformControl are the WPF ListBox, DatePicker and a ContentControl whose content is laid out with
// LayoutTransform.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadListBox : ListBox
    {
    }

    public class RadDatePicker : DatePicker
    {
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(DateTime?), typeof(RadDatePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadDatePicker)d).SelectedDate = (DateTime?)e.NewValue));

        public RadDatePicker()
        {
            SelectedDateChanged += (s, e) => SetCurrentValue(SelectedValueProperty, SelectedDate);
        }

        public DateTime? SelectedValue
        {
            get => (DateTime?)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }
    }

    public class LayoutTransformControl : ContentControl
    {
    }
}
