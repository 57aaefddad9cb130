// Stand-in for Telerik UI for WPF (not served by any registry): the text inputs. RadWatermarkTextBox is the WPF
// TextBox; RadNumericUpDown a TextBox editing a nullable number (Value; the up and down keys step it by 1);
// RadPasswordBox hosts a WPF PasswordBox (sealed in WPF) and exposes its Password for binding.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Empty in this stub, so there is no WatermarkContent; Telerik's RadWatermarkTextBox shows
    /// watermark content while its text is empty.
    /// </summary>
    public class RadWatermarkTextBox : TextBox
    {
    }

    public class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(RadNumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        private bool _updatingText;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (RadNumericUpDown)d;
            c._updatingText = true;
            try
            {
                var v = (double?)e.NewValue;
                c.Text = v.HasValue ? v.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
            }
            finally
            {
                c._updatingText = false;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_updatingText)
                return;
            if (string.IsNullOrWhiteSpace(Text))
                SetCurrentValue(ValueProperty, null);
            else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v))
                SetCurrentValue(ValueProperty, v);
        }

        /// <summary>
        /// In this stub Up and Down always step by 1, and no Minimum or Maximum limits Value;
        /// Telerik's RadNumericUpDown steps by its SmallChange and keeps Value within Minimum and
        /// Maximum.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                SetCurrentValue(ValueProperty, (Value ?? 0) + (e.Key == Key.Up ? 1 : -1));
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }

    public class RadPasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register(nameof(Password), typeof(string), typeof(RadPasswordBox),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        private readonly PasswordBox _box = new PasswordBox();
        private bool _syncing;

        public RadPasswordBox()
        {
            _box.PasswordChanged += (s, e) =>
            {
                if (_syncing)
                    return;
                _syncing = true;
                try
                {
                    SetCurrentValue(PasswordProperty, _box.Password);
                }
                finally
                {
                    _syncing = false;
                }
            };
            AddVisualChild(_box);
            AddLogicalChild(_box);
        }

        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (RadPasswordBox)d;
            if (c._syncing)
                return;
            c._syncing = true;
            try
            {
                c._box.Password = (string)e.NewValue ?? string.Empty;
            }
            finally
            {
                c._syncing = false;
            }
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _box;

        protected override Size MeasureOverride(Size constraint)
        {
            _box.Measure(constraint);
            return _box.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _box.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
