/*
 * Links a Telerik pager to the view model by passing each PageIndexChanged event to
 * PageIndexChangedCommand. The IView members expose the element's load state, Loaded event and
 * DataContext.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// PatientPicker.xaml 的交互逻辑
    /// </summary>
    public partial class PatientPickerView : IView
    {
        PatientPickerViewModel _vm;
        public PatientPickerView(PatientPickerViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }

        private void patientsPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            // If the command is null, the page change is dropped. Otherwise the whole event args
            // object is passed as the parameter, and CanExecute is not checked first.
            _vm.PageIndexChangedCommand?.Execute(e);
        }

        bool IView.IsLoaded => this.IsLoaded;
        event RoutedEventHandler IView.Loaded
        {
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
        object IView.DataContext
        {
            get => this.DataContext;
            set => this.DataContext = value;
        }
    }
}
