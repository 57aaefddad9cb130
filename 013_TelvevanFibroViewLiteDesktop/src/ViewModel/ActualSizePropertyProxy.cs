using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Actual size property proxy.
    ///
    /// Used to provide a bridge between WPF controls and the MVVM pattern for grabbing ActualWidth/ActualHeight from WPF.
    /// </summary>
    public class ActualSizePropertyProxy : DependencyObject
    {
        #region IsEnabled

        /// <summary>
        /// Is Enabled Dependency Property
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool?), typeof(ActualSizePropertyProxy),
                new PropertyMetadata(default(bool?), OnIsEnabledChanged));

        /// <summary>
        /// Gets the is enabled.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static bool? GetIsEnabled(DependencyObject obj)
        {
            return (bool?)obj.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Sets the is enabled.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="value">The value.</param>
        public static void SetIsEnabled(DependencyObject obj, bool? value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// Property IsEnabled Changed Handler
        ///
        /// Set or clears out the width and height handle 
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private static void OnIsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The current size is copied at once, so bindings get values even before any size
            // change and still hold the last size after tracking stops.
            var owner = sender as FrameworkElement;
            if (owner != null)
            {
                SetActualWidth(owner, owner.ActualWidth);
                SetActualHeight(owner, owner.ActualHeight);
                // A null or false value detaches the handler; removing a handler that was never
                // attached does nothing.
                if (e.NewValue != null && (bool)e.NewValue)
                    owner.SizeChanged += HandleSizeChanged;
                else
                    owner.SizeChanged -= HandleSizeChanged;
            }
        }

        #endregion

        #region ActualWidthProperty

        /// <summary>
        /// Actual Width Dependency Property
        /// </summary>
        public static readonly DependencyProperty ActualWidthProperty =
            DependencyProperty.RegisterAttached("ActualWidth", typeof(double), typeof(ActualSizePropertyProxy),
                new PropertyMetadata(default(double)));

        /// <summary>
        /// Gets the width of the actual.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static double GetActualWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(ActualWidthProperty);
        }

        /// <summary>
        /// Sets the width of the actual.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="value">The value.</param>
        public static void SetActualWidth(DependencyObject obj, double value)
        {
            obj.SetValue(ActualWidthProperty, value);
        }

        #endregion

        #region ActualHeightProperty

        /// <summary>
        /// Actual Height Dependency Property
        /// </summary>
        public static readonly DependencyProperty ActualHeightProperty =
          DependencyProperty.RegisterAttached("ActualHeight", typeof(double), typeof(ActualSizePropertyProxy),
              new PropertyMetadata(default(double)));

        /// <summary>
        /// Gets the height of the actual.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static double GetActualHeight(DependencyObject obj)
        {
            return (double)obj.GetValue(ActualHeightProperty);
        }

        /// <summary>
        /// Sets the height of the actual.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="value">The value.</param>
        public static void SetActualHeight(DependencyObject obj, double value)
        {
            obj.SetValue(ActualHeightProperty, value);
        }

        #endregion

        /// <summary>
        /// Handles the size changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="SizeChangedEventArgs" /> instance containing the event data.</param>
        private static void HandleSizeChanged(object sender, SizeChangedEventArgs args)
        {
            var owner = sender as FrameworkElement;
            if (owner != null)
            {
                // The new size is taken from the event arguments, which already hold the size
                // after layout.
                SetActualWidth(owner, args.NewSize.Width);
                SetActualHeight(owner, args.NewSize.Height);
            }
        }
    }
}
