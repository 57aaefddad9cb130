/*
 * Wraps one subject for a list entry in the main view and exposes its code, its exams sorted by
 * date and an Edit command that opens a modal edit window. The window command and the embedded
 * EditSubjectViewModel are each built on first access and then reused.
 */
namespace Telvevan.FibroViewLite.ClinicalResearch
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Presentation;
    using Telvevan.FibroViewLite.Client;


    /// <summary>
    /// viewmodel behind a subject entry in main view lookup
    /// </summary>
    public class SubjectViewModel : ViewModelBase
    {
        /// <summary>
        /// xaml command to edit a subject
        /// </summary>
        public RelayCommand Edit { get; set; }

        /// <summary>
        /// (delegate) open window command for edit
        /// </summary>
        ChildWindowCommand _openEdit;
        private ICommand OpenEdit
        {
            get
            {
                if (_openEdit == null)
                {
                    // The title is built from the subject code when the command is first resolved,
                    // so later code changes do not alter it.
                    _openEdit = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ClinicalResearchModuleEditSubjectView",
                        Size = new Size(450, 450),
                        Title = "Edit Subject (" + _subject.Code + ")",
                        OpenModal = true,
                        CanClose = true,
                        Callback = OnEditCallBack
                    }));
                }
                return _openEdit;
            }
        }

        /// <summary>
        /// callback of the edit subject window
        /// </summary>
        /// <param name="obj"></param>
        private void OnEditCallBack(ChildWindowResult obj)
        {
        }


        private Subject _subject;
        private Exam[] _exams;

        public SubjectViewModel(IServiceContainer container, Subject subject)
            : base(container)
        {
            _subject = subject;
            // Only a null subject is guarded. Exams are sorted ascending by Date and copied into
            // an array once, so later changes to the subject's exam collection are not shown.
            _exams = _subject?.Exams.OrderBy(e => e.Date).ToArray();

            Edit = new RelayCommand(OnEdit);
        }

        private void OnEdit()
        {
            // The wrapped subject is passed as the parameter of the edit window command.
            OpenEdit?.Execute(_subject);
        }

        public string Code
        {
            get
            {
                // Null when the view model wraps no subject.
                return _subject?.Code;
            }
        }

        public Exam[] Exams
        {
            get
            {
                return _exams;
            }
        }


        EditSubjectViewModel _editVm;

        /// <summary>
        /// edit subject viewmodel used in second column
        /// </summary>
        public EditSubjectViewModel EditSubjectViewModel
        {
            get
            {
                // Init receives whatever _view holds at the first read and OnLoaded then loads the
                // subject. Because the result is cached, a later change to _view does not reach
                // it.
                if (_editVm == null)
                {
                    _editVm = new EditSubjectViewModel(_container);
                    _editVm.Init(_view);
                    _editVm.OnLoaded(_subject);
                }

                return _editVm;
            }
        }
    }

}
