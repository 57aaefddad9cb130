/*
 * Message list user control whose constructor builds the XAML, keeps the given
 * MessageListViewModel and calls its Init with this control as a Core.Presentation.IView.
 */
using Telvevan.FibroViewLite.Client;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Message list view.
    /// </summary>
    public partial class MessageListView : UserControl, Core.Presentation.IView
    {
        private readonly ViewModel.MessageListViewModel vm;
        /// <summary>
        /// MessageListView constructor.
        /// </summary>
        public MessageListView(ViewModel.MessageListViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            // Init follows InitializeComponent so the list's XAML elements exist before the view
            // model receives the view.
            vm.Init(this);
        }

        /// <summary>
        /// Explicit implementations map the interface onto the inherited WPF members.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
