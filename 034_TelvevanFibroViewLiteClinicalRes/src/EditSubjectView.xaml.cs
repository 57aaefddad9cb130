/*
 * Code-behind for the subject editing view. It receives its view model in the constructor and
 * initialises it with this view. Whenever the selection in either of its two exam lists changes,
 * it copies the selected items into the view model.
 */
using Telvevan.Core.Presentation;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public partial class EditSubjectView : UserControl, IView
    {
        private EditSubjectViewModel _vm;
        public EditSubjectView(EditSubjectViewModel vm)
        {
            InitializeComponent();
            _vm = vm;       
            // Runs after InitializeComponent, so the named lists already exist when Init receives
            // the view.
            vm.Init(this);
        }

        /// <summary>
        /// The view model's exam selections are collections; the lists' selections are copied in.
        /// </summary>
        private void Exams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Builds a new collection on each change, holding every currently selected item rather
            // than only the ones just added.
            _vm.SelectedExams = new ObservableCollection<ExamViewModel>(lbExams.SelectedItems.Cast<ExamViewModel>());
        }

        private void QueriedExams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Works like the handler above, for the queried exams list. Any item that is not an
            // ExamViewModel makes Cast throw.
            _vm.SelectedQueriedExams = new ObservableCollection<ExamViewModel>(lbQueriedExams.SelectedItems.Cast<ExamViewModel>());
        }
    }
}
