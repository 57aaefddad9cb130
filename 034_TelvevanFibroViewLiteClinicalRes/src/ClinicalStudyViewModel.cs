/*
 * Wraps one ClinicalStudy for display, exposing its title, description, code and a collection of
 * subject view models. Subjects are loaded from the clinical research service when OnActiveChanged
 * is called with true, then sorted by code and rebuilt on the UI thread. The subject and exam
 * counts are derived from that collection. GetStudyForExport fetches the subjects again and
 * attaches them to the wrapped study, and the parameterless constructor fills in sample data only
 * in the designer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;

using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Microsoft.Win32;
using System.Windows.Threading;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Plugin;
using System.Net.Http;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public class ClinicalStudyViewModel : ViewModelBase, IActiveAware
    {
        private ClinicalStudy _study = null;
        private IClinicalResearchService _clinicalService;
        private ObservableCollection<SubjectViewModel> _subjects;
        private bool _isActive;

        /// <summary>
        /// Designer constructor with no container. Outside design mode the study stays null.
        /// </summary>
        public ClinicalStudyViewModel() : base(null)
        {
            if (this.IsInDesignMode())
            {
                _study = new ClinicalStudy
                {
                    Title = "FS Pro and 502t Comparasion Study",
                    Desc = "This study is about to Compara exam result from FS Pro and 502t"
                };

                var subjectWithExams = new Telvevan.Core.Data.Subject
                {
                    Code = "DesignTimeCode",
                    Exams = new Exam[]
                    {
                        new Exam { StiffnessMedianValue = 90, CAPMedian = 128, DeviceModel = "FSPRO" },
                        new Exam { StiffnessMedianValue = 91, CAPMedian = 148, DeviceModel = "502T" }
                    }.ToList()
                };
                var subjectWithoutExams = new Telvevan.Core.Data.Subject
                {
                    Code = "DesignTimeCode",
                    Exams = new List<Exam>()
                };

                // The sample has two subjects, one with two exams, so EnrolledPatientCount and
                // ExamCount are both 2.
                this.Subjects = new ObservableCollection<SubjectViewModel>(new SubjectViewModel[]
                {
                    new SubjectViewModel(null, subjectWithExams),
                    new SubjectViewModel(null, subjectWithoutExams)
                });
            }
        }
        /// <summary>
        /// Computed from Subjects on each read and never null; it is 0 when Subjects is unset. The
        /// Subjects setter does not raise it, so LoadSubjects raises it explicitly.
        /// </summary>
        public int? EnrolledPatientCount
        {
            get
            {
                return _subjects?.Count ?? 0;
            }
        }
        public int? ExamCount
        {
            get
            { 
                // Sums exams across all subjects, so subjects with 2 and 0 exams give 2.
                return _subjects?.SelectMany(s => s.Exams).Count() ?? 0;
            }
        }
        public ObservableCollection<SubjectViewModel> Subjects
        {
            get
            {
                return this._subjects;
            }

            set
            {
                this._subjects = value;
                this.RaisePropertyChanged("Subjects");
            }
        }

        public ClinicalStudyViewModel(ClinicalStudy clinicalStudy, IServiceContainer container)
            : base(container)
        {
            _study = clinicalStudy;         
            _clinicalService = _container.Resolve<IClinicalResearchService>();            
        }
       

        public string Title { get { return this._study.Title; } }
        public string Desc { get { return this._study.Desc; } }
        /// <summary>
        /// Returns an empty string when the study has no code. The list view model matches
        /// selections by this value.
        /// </summary>
        public string BasicInfo { get { return this._study.Code ?? ""; } }


        #region IActiveAware
        public bool IsActive
        {
            get { return this._isActive; }
            set
            {
                // Raises a notification only on an actual change. This setter does not call
                // OnActiveChanged.
                if (this._isActive != value)
                {
                    this._isActive = value;
                    this.RaisePropertyChanged("IsActive");
                }
            }
        }

        public void OnActiveChanged(bool isActive)
        {
            // Deactivation does nothing, so subjects already loaded stay in place.
            if (isActive)
            {
                // Set before the task starts so bindings show loading at once.
                this.IsBusy = true;
                Task.Run(async () =>
                {
                    await LoadSubjects();
                });
            }
        }
        #endregion

        private async Task LoadSubjects()
        {
            try
            {
                IEnumerable<Telvevan.Core.Data.Subject> list = await _clinicalService.GetSubjects(_study.ID, true);
                // A null or empty list keeps the current Subjects.
                if (list != null && list.Any())
                {
                    this.ExecuteOnUIThread<IEnumerable<Telvevan.Core.Data.Subject>>(s =>
                    {

                        // Subjects are sorted by code before being wrapped.
                        this.Subjects = new ObservableCollection<SubjectViewModel>(s?.OrderBy(ss => ss.Code).Select(ss => new SubjectViewModel(_container, ss)));
                    }, list);
                }
            }
            catch (System.Exception ex)
            {
                this.ShowErrorMessage(ex);                
            }
            finally
            {
                // Runs on every exit, so the counts are refreshed and IsBusy is cleared even after
                // a failure.
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                    this.RaisePropertyChanged("ExamCount");
                    this.RaisePropertyChanged("EnrolledPatientCount");
                });
            }
        }

        public async Task<ClinicalStudy> GetStudyForExport()
        {
            // Always queries the service instead of reusing the loaded Subjects, and writes the
            // result onto the same ClinicalStudy instance. A null result makes ToList throw to the
            // caller.
            var subjects = await _clinicalService.GetSubjects(_study.ID, true);
            _study.Subjects = subjects.ToList();
            return _study;
        }
      
    }
}
