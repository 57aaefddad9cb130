using Telvevan.FibroViewLite.Client;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Patient management view.
    /// </summary>
    public partial class PatientManagementView : UserControl, Core.Presentation.IView
    {
        private PatientManagementViewModel _vm;
        /// <summary>
        /// View constructor.
        /// </summary>
        /// <param name="vm">View model to set on this view.</param>
        public PatientManagementView(PatientManagementViewModel vm)
        {
            // The view model is stored here because the event handlers below call it directly.
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }

        /// <summary>
        /// Page index changed method.
        /// </summary>
        private void MessagesPager_PageIndexChanged(object sender, Telerik.Windows.Controls.PageIndexChangedEventArgs e)
        {
            // The null-conditional call makes a page change a no-op while PageIndexChangedCommand
            // is unset.
            _vm.PageIndexChangedCommand?.Execute(e);
        }

        /// <summary>
        /// Left click event.
        /// </summary>
        /// <param name="sender">Ui elemnt that received the event.</param>
        /// <param name="e">Should contain a patient information if event source is a textblock.</param>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The handler expects the event source to be a TextBlock whose Tag holds a Patient.
            // Any other source throws a NullReferenceException here. A Tag that is not a Patient
            // gives null.
            Patient p = ((((e.Source as TextBlock).Tag) as Patient));
            // SelectedPatient is set before EditCommand runs, so the command sees the clicked
            // patient as selected.
            _vm.SelectedPatient = p;
            _vm.EditCommand.Execute(p);
        }

        /// <summary>
        /// These forwarders expose IsLoaded, Loaded and DataContext to the view model through
        /// IView.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
