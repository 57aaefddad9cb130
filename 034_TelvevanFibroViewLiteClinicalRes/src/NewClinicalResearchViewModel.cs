/*
 * View model for creating a clinical study through IClinicalResearchService. Assigning
 * ViewContainer stores the container, raises a ChildWindow change and takes the study to edit from
 * the container's Payload, or a new one. Create checks that Code is not empty, marks the view busy
 * and awaits the service. It then puts the created study into Payload and closes the container
 * with true; Cancel closes it with false.
 */
namespace Telvevan.FibroViewLite.ClinicalResearch
{
    using System;
    using System.Windows;

    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Presentation;

    public class NewClinicalResearchViewModel : ViewModelBase
    {
        #region Members

        private ClinicalStudy _study;
        private IClinicalResearchService _researchService;
        private IViewContainer _childWindow;

        #endregion

        #region Commands

        public RelayCommand Create { get; set; }
        public RelayCommand Cancel { get; set; }
        public RelayCommand Edit { get; set; }

        #endregion

        public NewClinicalResearchViewModel(IServiceContainer container) : base(container)
        {
            _researchService = container.Resolve<IClinicalResearchService>();
            
            Create = new RelayCommand(OnCreate, OnCanCreate);
            Cancel = new RelayCommand(OnCancel);
            Edit = new RelayCommand(OnEdit, OnCanEdit);

        }

        private bool OnCanEdit()
        {
            // Edit is assigned in the constructor, so after construction this returns true, and
            // running Edit throws NotSupportedException.
            return Edit != null;
        }

        private void OnEdit()
        {
            throw new NotSupportedException();
        }

        private void OnCancel()
        {
            // Does nothing until a container has been assigned.
            _childWindow?.Close(false);
        }

        private bool OnCanCreate()
        {
            return Study != null;
        }

        private async void OnCreate()
        {
            try
            {
                // A null or empty Code shows a warning and returns; the finally block still runs
                // and clears IsBusy.
                if(string.IsNullOrEmpty(Study.Code))
                {
                    ExecuteOnUIThread(() =>
                        ViewContainer.ShowNotification(NotificationType.Warning, "Warning", "Code can not be empty."));

                    return;
                }

                ExecuteOnUIThread(() =>
                    IsBusy = true);

                ClinicalStudy study = Study;
                // The service's result, not the edited object, becomes the payload for whoever
                // opened the window.
                _childWindow.Payload = await _researchService.Create(study);
                _childWindow.Close(true);
            }
            catch (Exception e)
            {
                // Since the method is async void, catching here keeps service failures from
                // escaping and shows them as a notification.
                ShowErrorNotification(e);
            }
            finally
            {
                ExecuteOnUIThread(() =>
                    IsBusy = false);
            }
        }

        public IViewContainer ViewContainer
        {
            get
            {
                return _childWindow;
            }
            set
            {
                if (_childWindow != value)
                {
                    // The base property is set as well, so the base class and this property refer
                    // to the same container.
                    base.ViewContainer = value;

                    _childWindow = value;
                    RaisePropertyChanged("ChildWindow");

                    if (_childWindow != null)
                    {
                        // A payload that is not a ClinicalStudy, or no payload, gives a new empty
                        // study; assigning null leaves Study unchanged.
                        Study = _childWindow.Payload as ClinicalStudy ?? new ClinicalStudy();
                    }
                }
            }
        }

        public ClinicalStudy Study
        {
            get
            {
                return _study;
            }
            set
            {
                // A change is raised only when a different object is assigned.
                if (_study != value)
                {
                    _study = value;
                    RaisePropertyChanged(nameof(Study));
                }
            }
        }
    }
}
