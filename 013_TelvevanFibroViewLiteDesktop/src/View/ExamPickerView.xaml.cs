using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Exam picker view.
    /// </summary>
    public partial class ExamPickerView : UserControl, Core.Presentation.IView
    {
        /// <summary>
        /// View constructor.
        /// </summary>
        /// <param name="vm">View model to set on this view.</param>
        public ExamPickerView(ExamPickerViewModel vm)
        {
            // InitializeComponent runs before Init so the named XAML elements exist when the view
            // model receives this view.
            InitializeComponent();
            vm.Init(this);
        }

        /// <summary>
        /// Touch event.
        /// </summary>
        /// <param name="sender">UI element that received the event.</param>
        /// <param name="e">Event args.</param>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled stops it from also being promoted to mouse input, so the
            // checkbox gets one click per touch rather than two.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(CheckBox.ClickEvent));
        }

        /// <summary>
        /// Explicit IView members pass straight through to the UserControl, so view models use the
        /// view only through IView.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
