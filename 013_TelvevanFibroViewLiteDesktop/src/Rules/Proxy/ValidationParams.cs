/*
 * A DependencyObject with one OtherData property, defaulting to null, so that a value can be bound
 * to it in XAML.
 */
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.Rules.Proxy
{
    public class ValidationParams : DependencyObject
    {
        public static readonly DependencyProperty OtherDataProperty =
            DependencyProperty.Register(
                "OtherData", typeof(object), typeof(ValidationParams), new PropertyMetadata(null));

        public object OtherData
        {
            get { return GetValue(OtherDataProperty); }
            set { SetValue(OtherDataProperty, value); }
        }
    }
}
