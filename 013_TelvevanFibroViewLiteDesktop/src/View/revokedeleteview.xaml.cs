/*
 * Builds the RevokeDeleteView XAML, keeps the injected view model, and calls its Init only after
 * InitializeComponent has created the named elements. IsLoaded, DataContext and the Loaded event
 * are forwarded explicitly to the underlying WPF members for IView callers.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for RevokeDeleteView
    /// </summary>
    public partial class RevokeDeleteView : IView
    {
        readonly RevokeDeleteViewModel _vm;
        public RevokeDeleteView(RevokeDeleteViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        bool IView.IsLoaded => this.IsLoaded;

        object IView.DataContext { get => DataContext; set => DataContext = value; }

        event RoutedEventHandler IView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    }
}
