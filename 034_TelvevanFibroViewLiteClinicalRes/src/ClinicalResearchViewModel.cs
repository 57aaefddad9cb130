/*
 * Presents the list of clinical studies, tracks the selected one, and drives two modal child
 * windows, one for creating a study and one for choosing export options. Studies are fetched
 * through the clinical research service on a background task, and the collection is rebuilt on the
 * UI thread with the previous selection restored by study code. Exporting takes the dialog's
 * options, fetches the selected study with its subjects, asks for a target file and hands a stream
 * to the export service. IsBusy is raised before each background job and cleared on the UI thread,
 * and its changes are forwarded to CanExport and the refresh command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Modularity;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Plugin;
using Microsoft.Win32;
using OfficeOpenXml;

using Telvevan.FibroViewLite.Client;



namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public class ClinicalResearchViewModel : ViewModelBase
    {
        private ChildWindowCommand _newResearchCommand;
        private ChildWindowCommand _openExportOptionCommand;        
        private ObservableCollection<ClinicalStudyViewModel> _studies;
        private ClinicalStudyViewModel _selectStudy;
        private IClinicalResearchService _clinicalService;
        private IExportService _exportService;

        #region ICommands
        public RelayCommand RefreshCommand { get; set; }
        public RelayCommand ExportCommand { get; set; }
        public ICommand NewResearchCommand
        {
            get
            {
                // The command is resolved from the container on first read and then cached. The
                // window options go in as the constructor parameter named "options", and
                // OnNewResearchCallBack runs when the window closes.
                if (_newResearchCommand == null)
                    _newResearchCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ClinicalResearchModuleNewClinicalResearchView",
                        Size = new Size(450, 500),
                        Title = "New Clinical Research",
                        OpenModal = true,
                        CanClose = true,
                        Callback = this.OnNewResearchCallBack
                    }));
                return _newResearchCommand;
            }
        }
        public ICommand OpenExportOptionCommand
        {
            get
            {
                // Uses the same lazy, cached resolution as NewResearchCommand. The window reports
                // back through OnExportOptionsCallBack, whose payload is read as an ExportOptions.
                if (_openExportOptionCommand == null)
                    _openExportOptionCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ClinicalResearchModuleExportOptionsView",
                        Size = new Size(300, 200),
                        Title = "Export Options",
                        OpenModal = true,
                        CanClose = true,
                        Callback = this.OnExportOptionsCallBack
                    }));
                return _openExportOptionCommand;
            }
        }
        #endregion
        /// <summary>
        /// LoadStudies replaces the whole collection rather than editing it in place, so this
        /// setter's notification is what makes bound lists show the new studies.
        /// </summary>
        public ObservableCollection<ClinicalStudyViewModel> Studies
        {
            get
            {
                return _studies;
            }

            set
            {
                _studies = value;
                RaisePropertyChanged("Studies");
            }
        }


        public ClinicalStudyViewModel SelectedStudy
        {
            get
            {
                return _selectStudy;
            }

            set
            {
                // Because of this equality guard, assigning the same study raises nothing, which
                // is why OnRefresh passes through null. CanExport is raised here because it
                // depends on the selection.
                if (_selectStudy != value)
                {
                    _selectStudy = value;
                    RaisePropertyChanged("SelectedStudy");
                    RaisePropertyChanged("CanExport");
                }
            }
        }

        public ClinicalResearchViewModel(IServiceContainer container) : base(container)
        {
            // Both services are resolved once and then used by the background loads and by the
            // export.
            _clinicalService = container.Resolve<IClinicalResearchService>();
            _exportService = _container.Resolve<IExportService>();

            this.RefreshCommand = new RelayCommand(OnRefresh, OnCanRefresh);
            // IsBusy lives in the base class, so its changes reach CanExport and the refresh
            // command only through this subscription.
            this.PropertyChanged += ClinicalResearchViewModel_PropertyChanged;
        }

        /// <summary>
        /// True only when a study is selected and no background job is running. Both the
        /// SelectedStudy setter and the IsBusy handler raise it.
        /// </summary>
        public bool CanExport
        {
            get
            {
                return this.SelectedStudy != null && !this.IsBusy;
            }
        }
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            // Set before the task starts so the view shows as busy at once. LoadStudies clears it
            // in its finally block.
            this.IsBusy = true;

            Task.Run(async () =>
            {
                await LoadStudies();
            });
        }

        private void ClinicalResearchViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Matches the literal property name that the base class raises.
            if (e.PropertyName == "IsBusy")
            {
                this.RefreshCommand.RaiseCanExecuteChanged();
                this.RaisePropertyChanged("CanExport");
            }
        }

        private void OnNewResearchCallBack(ChildWindowResult obj)
        {
            // Result is compared with true, so a window closed with false or null does nothing.
            if (obj.Result == true)
            {
                this.IsBusy = true;

                // The reload is not awaited, so the notification below can appear before the new
                // study shows in the list.
                Task.Run(async () =>
                {
                    await LoadStudies();
                });

                // If the payload is not a ClinicalStudy, the brackets stay empty, giving "New
                // Clinical Research Created []".
                var message = "New Clinical Research Created [" + (obj.Payload as ClinicalStudy)?.Code + "]";
                ExecuteOnUIThread<string>(m =>
                {
                    this.ViewContainer.ShowNotification(NotificationType.Success, "Success", m);
                }, message);
            }
        }

        private void OnExportOptionsCallBack(ChildWindowResult obj)
        {
            if (obj.Result == true)
            {
                // A payload of any other type gives null here, and Export then reports the options
                // as not valid.
                var options = obj.Payload as ExportOptions;
                this.IsBusy = true;
                Task.Run(() =>
                {
                    Export(options);                    
                });

                // Shows the selected study's code, or nothing inside the brackets if no study is
                // selected.
                var message = "Export started [" + this.SelectedStudy?.BasicInfo + "]";
                ExecuteOnUIThread<string>(m =>
                {
                    this.ViewContainer.ShowNotification(NotificationType.Success, "Success", m);
                }, message);
            }
        }

        /// <summary>
        /// Fetches the study with its subjects, shows a save dialog on the UI thread, then writes
        /// the file on a further background task. Progress, completion and write errors are
        /// reported as notifications from that inner task. Exceptions raised before the dialog
        /// reach the outer catch.
        /// </summary>
        private async void Export(ExportOptions options)
        {
            try
            {
                ExecuteOnUIThread(() => this.IsBusy = true);

                if (options == null)
                {
                    ExecuteOnUIThread<string>(message =>
                   {
                       this.ViewContainer.ShowNotification(NotificationType.Error, "Error", message);
                   }, "Export options not valid.");
                    return;
                }

                // Subjects are loaded fresh so the exported study is complete. This call runs off
                // the UI thread.
                ClinicalStudy s = await this.SelectedStudy.GetStudyForExport();
                ExecuteOnUIThread<ClinicalStudy, ExportOptions>((study, o) =>
                {

                    var myStream = default(Stream);
                    // With code "CS01" and format ".xlsx" or "xlsx", the name becomes "CS01_" plus
                    // a yyyyMMdd_HHmmss stamp plus ".xlsx", because Trim strips dots at both ends.
                    // A null format leaves the name ending in a bare dot.
                    var saveFileDialog1 = new System.Windows.Forms.SaveFileDialog
                    {
                        FileName = s.Code + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "." + options.Format?.Trim('.'),
                        InitialDirectory = "C:\\"
                    };

                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        // Writing runs on its own task so the UI thread is released once the
                        // dialog closes. The stream from OpenFile reaches the export service
                        // through options.Stream.
                        Task.Run(async () =>
                        {
                            try
                            {
                                if ((myStream = saveFileDialog1.OpenFile()) != null)
                                {
                                    
                                    options.Stream = myStream;
                                    await _exportService.Export(s, options, (p) =>
                                    {
                                        // Runs for each progress report, with p shown as a
                                        // percentage.
                                        this.ShowNotification(NotificationType.Success, "Progress", $"Export in progress {p}%");                             
                                    });                                    

                                    // The stream is closed only after the export service's task
                                    // completes.
                                    myStream.Close();
                                    
                                }

                                this.ShowNotification(NotificationType.Success, "Success", "Export finished.");
                            }
                            catch (System.Exception ex)
                            {
                                this.ShowNotification(NotificationType.Error, "Error", ex.Message);
                                
                            }
                        });
                    }
                    
                    // Cleared as soon as the dialog closes, whether or not a file was chosen,
                    // while the write may still be running.
                    this.IsBusy = false;
                }, s, options);             
            }
            catch (System.Exception ex)
            {
                this.ShowErrorNotification(ex);
            }
            finally
            {
                // Runs on every exit path, including the early return for invalid options.
                ExecuteOnUIThread(() => this.IsBusy = false);
            }
        }

        private bool OnCanRefresh()
        {
            // Refresh needs a selection, because it works by re-raising that selection.
            return !this.IsBusy && this.SelectedStudy != null;
        }

        private void OnRefresh()
        {
            // Setting null and then the same study raises SelectedStudy twice, so bindings see a
            // change even though the setter ignores a plain reassignment.
            var context = this.SelectedStudy;
            this.SelectedStudy = null;
            this.SelectedStudy = context;
        }

        private async Task LoadStudies()
        {
            try
            {
                // The selection is captured before the fetch so it can be restored after the
                // collection is rebuilt.
                var selected = this.SelectedStudy;
                IEnumerable<ClinicalStudy> studies = await _clinicalService.GetAll(false);
                // A null or empty result leaves the current Studies untouched.
                if (studies != null && studies.Any())
                {
                    ExecuteOnUIThread<IEnumerable<ClinicalStudy>, ClinicalStudyViewModel>((study, selectedStudy) =>
                    {
                        this.Studies = new ObservableCollection<ClinicalStudyViewModel>(study.Select(ss => new ClinicalStudyViewModel(ss, _container)));
                        // Matching is by BasicInfo, which is the study code or "". With no
                        // previous selection, selectedStudy?.BasicInfo is null and never equals a
                        // BasicInfo, so nothing gets selected.
                        ClinicalStudyViewModel selectedVM = this.Studies.FirstOrDefault(s => s.BasicInfo == selectedStudy?.BasicInfo);
                        if (selectedVM != null)
                        {
                            this.SelectedStudy = selectedVM;
                        }                        
                    }, studies, selected);
                }
            }
            catch (System.Exception ex)
            {
                this.ShowErrorNotification(ex);
            }
            finally
            {
                // IsBusy is cleared even when the fetch throws or returns nothing.
                ExecuteOnUIThread(() => this.IsBusy = false);       
            }
        }
    }
}
