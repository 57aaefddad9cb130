// Stand-in for Telerik UI for WPF (not served by any registry): the text inputs. RadWatermarkTextBox is the WPF
// TextBox that shows WatermarkContent while empty; RadNumericUpDown a TextBox editing a nullable number (Value,
// kept between Minimum and Maximum, up/down keys step by SmallChange); RadPasswordBox hosts a WPF PasswordBox
// (sealed in WPF) and exposes its Password.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public object WatermarkContent
        {
            get => GetValue(WatermarkContentProperty);
            set => SetValue(WatermarkContentProperty, value);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (!string.IsNullOrEmpty(Text) || WatermarkContent == null || IsKeyboardFocused)
                return;
            var text = new FormattedText(WatermarkContent.ToString(), CultureInfo.CurrentUICulture, FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Gray, 96d);
            drawingContext.DrawText(text, new Point(Padding.Left + BorderThickness.Left + 2, Padding.Top + BorderThickness.Top + 1));
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            InvalidateVisual();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            InvalidateVisual();
        }
    }

    public class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(RadNumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MaxValue));

        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register(nameof(SmallChange), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(1d));

        public static readonly DependencyProperty NumberDecimalDigitsProperty =
            DependencyProperty.Register(nameof(NumberDecimalDigits), typeof(int), typeof(RadNumericUpDown), new PropertyMetadata(-1, OnValueChanged));

        private bool _updatingText;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double SmallChange
        {
            get => (double)GetValue(SmallChangeProperty);
            set => SetValue(SmallChangeProperty, value);
        }

        public int NumberDecimalDigits
        {
            get => (int)GetValue(NumberDecimalDigitsProperty);
            set => SetValue(NumberDecimalDigitsProperty, value);
        }

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged;

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var c = (RadNumericUpDown)d;
            var v = (double?)baseValue;
            if (!v.HasValue)
                return null;
            return Math.Min(Math.Max(v.Value, c.Minimum), c.Maximum);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (RadNumericUpDown)d;
            c._updatingText = true;
            try
            {
                var v = c.Value;
                c.Text = v.HasValue ? (c.NumberDecimalDigits >= 0 ? v.Value.ToString("F" + c.NumberDecimalDigits, CultureInfo.CurrentCulture) : v.Value.ToString(CultureInfo.CurrentCulture)) : string.Empty;
            }
            finally
            {
                c._updatingText = false;
            }
            if (e.Property == ValueProperty)
                c.ValueChanged?.Invoke(c, new RadRangeBaseValueChangedEventArgs((double?)e.OldValue, (double?)e.NewValue));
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

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                SetCurrentValue(ValueProperty, (Value ?? 0) + (e.Key == Key.Up ? SmallChange : -SmallChange));
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            OnValueChanged(this, new DependencyPropertyChangedEventArgs(NumberDecimalDigitsProperty, null, null));
        }
    }

    public class RadRangeBaseValueChangedEventArgs : RoutedEventArgs
    {
        public RadRangeBaseValueChangedEventArgs(double? oldValue, double? newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public double? OldValue { get; }

        public double? NewValue { get; }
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
            Focusable = false;
        }

        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        public new bool Focus()
        {
            return _box.Focus();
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
