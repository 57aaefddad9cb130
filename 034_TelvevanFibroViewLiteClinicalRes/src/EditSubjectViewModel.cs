/*
 * Backs a screen that shows one clinical subject and its exams, with commands to add, drop,
 * update, create and delete. The runtime constructor wires the commands and listens to its own
 * property changes. OnLoaded, or a change raised as ChildWindow, triggers LoadExams. LoadExams
 * sets IsBusy, picks the subject, wraps its exams in ExamViewModel and swaps in a new Exams
 * collection on the UI thread. Whether a command can run depends on IsBusy and on the two
 * selection collections, whose setters re-query the matching command.
 */
using System;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Linq;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using System.ComponentModel;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public class EditSubjectViewModel : ViewModelBase
    {
        private Subject _subject;
        ObservableCollection<ExamViewModel> _exams;
        ObservableCollection<ExamViewModel> _selectedExams;
        ObservableCollection<ExamViewModel> _selectedQueriedExams;
        ObservableCollection<ExamViewModel> _queriedExams;

        public EditMode EditMode { get; set; }

        public RelayCommand Update { get; set; }

        public RelayCommand Delete { get; set; }

        public RelayCommand Transfer { get; set; }

        public RelayCommand DropExam { get; set; }
        public RelayCommand AddExam { get; set; }
        public RelayCommand Create { get; set; }

        public EditSubjectViewModel() : base()
        {
            // Design-time constructor: it only fills sample data for the designer and assigns none
            // of the commands.
            if (IsInDesignMode())
            {
                Subject = new Subject()
                {
                    Code = "Test code"
                };

                Exams = new ObservableCollection<ExamViewModel>()
                {
                    new ExamViewModel (_container, new Exam()
                    {
                        StiffnessIQRValue = 90,
                        CAPMedian = 10,
                        Date = DateTime.Now,
                        Code = "M1361001 P 2"
                    },
                    new Patient ()
                    {
                        FirstName = "JANE",
                        LastName = "DOE"
                    })
                };
            }
        }

        public EditSubjectViewModel(IServiceContainer container) : base(container)
        {
            // Subscribing to its own PropertyChanged lets a change raised under the name
            // ChildWindow reload the exams through the handler below.
            PropertyChanged += EditSubjectViewModel_PropertyChanged;

            AddExam = new RelayCommand(OnAddExam, OnCanAddExam);
            DropExam = new RelayCommand(OnDropExam, OnCanDropExam);
            Delete = new RelayCommand(OnDeleteSubject, OnCanDeleteSubject);
            Update = new RelayCommand(OnUpdate, OnCanUpdate);
            Create = new RelayCommand(OnCreate, OnCanCreate);           
        }

        /// <summary>
        /// ShowCreate, ShowUpdate and ShowDelete are flags derived from EditMode: New sets only
        /// ShowCreate, Update sets ShowUpdate and ShowDelete, and any other mode sets only
        /// ShowDelete.
        /// </summary>
        public bool ShowCreate => EditMode == EditMode.New;

        /// <summary>
        /// Passing a null subject makes LoadExams fall back to the view container's payload.
        /// </summary>
        public void OnLoaded(Subject subject)
        {
            LoadExams(subject);
        }

        private void OnCreate()
        {
            
        }

        private bool OnCanCreate()
        {
            return !IsBusy;
        }

        public bool ShowUpdate => EditMode == EditMode.Update;

        private void OnUpdate()
        {
            
        }

        private bool OnCanUpdate()
        {
            return !IsBusy;
        }

        public bool ShowDelete => EditMode != EditMode.New;

        private bool OnCanDeleteSubject()
        {
            // A null Subject makes the lifted comparison false, and an ID of 0 or less also blocks
            // it, so only a subject with a positive ID can be deleted.
            return !IsBusy && Subject?.ID > 0;
        }

        private void OnDeleteSubject()
        {
            
        }

        private void OnDropExam()
        {
            
        }

        private bool OnCanDropExam()
        {
            return !IsBusy && SelectedExams != null && SelectedExams.Count > 0;
        }

        private bool OnCanAddExam()
        {
            return !IsBusy && SelectedQueriedExams != null && SelectedQueriedExams.Count > 0;
        }

        private void OnAddExam()
        {
            
        }

        private void EditSubjectViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A reload from here passes no subject, so the subject is taken from
                // ViewContainer.Payload.
                case "ChildWindow":
                    LoadExams();
                    break;
            }
        }

        private void LoadExams(Subject subject = null)
        {
            // prevent user to navigate while loading
            IsBusy = true;

            // An explicit subject wins; otherwise the payload is used if it is a Subject, and
            // anything else leaves Subject null.
            Subject = subject ?? (ViewContainer.Payload as Subject);

            // The null-conditional steps give null when there is no subject or no exam list;
            // ToArray builds the wrappers before they are handed to the UI callback.
            var exams = Subject?.Exams?.Select(e => new ExamViewModel(_container, e)).ToArray();

            // ensure exams are loaded on the UI thread and unblock the UI at the end
            ExecuteOnUIThread(exams, DispatcherPriority.ApplicationIdle, (e) =>
            {
                // IsBusy is cleared inside the callback that runs at ApplicationIdle priority, so
                // the UI stays blocked until the dispatcher reaches that priority and the new list
                // is set in the same step.
                IsBusy = false;
                // A fresh collection replaces the old one instead of being refilled, so the setter
                // raises the Exams change; a null array yields an empty list.
                Exams = new ObservableCollection<ExamViewModel>(e ?? new ExamViewModel[0]);
            });
        }

        public ObservableCollection<ExamViewModel> Exams
        {
            get { return _exams; }
            set
            {
                _exams = value;
                RaisePropertyChanged(() => Exams);
            }
        }

        public ObservableCollection<ExamViewModel> SelectedExams
        {
            get { return _selectedExams; }
            set
            {
                _selectedExams = value;
                RaisePropertyChanged(() => SelectedExams);
                // Replacing the selection re-queries DropExam, which needs a non-empty
                // SelectedExams.
                DropExam.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<ExamViewModel> SelectedQueriedExams
        {
            get { return _selectedQueriedExams; }
            set
            {
                _selectedQueriedExams = value;
                RaisePropertyChanged(() => SelectedQueriedExams);
                // Replacing the selection re-queries AddExam, which needs a non-empty
                // SelectedQueriedExams.
                AddExam.RaiseCanExecuteChanged();
            }
        }
        public ObservableCollection<ExamViewModel> QueriedExams
        {
            get { return _queriedExams; }
            set
            {
                _queriedExams = value;
                RaisePropertyChanged(() => QueriedExams);
            }
        }

        public Subject Subject
        {
            get { return _subject; }
            set
            {
                _subject = value;
                RaisePropertyChanged(() => Subject);
            }
        }


    }
}
