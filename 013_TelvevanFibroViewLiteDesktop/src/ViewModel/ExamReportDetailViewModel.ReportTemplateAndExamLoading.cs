/*
 * Builds the report template list for this exam report view and runs the loading steps for an
 * exam. LoadReportTemplate narrows the manager's templates by usage flag, license model and report
 * type, gives each a language-prefixed selection name, and picks a default only when nothing is
 * selected. The remaining methods each take an exam view model and pass the work to helpers in
 * other parts of the class, which act on SelectedExam or shared state.
 */
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Linq;
using Telvevan.Scores;
using Telvevan.FibroViewLite.Client;
using log4net;
using System.IO;
using Microsoft.Win32;
using Telvevan.Core;
using Telvevan.FSConnect.Localization;
using Telvevan.Core.Acl;
using Telvevan.Core.Helper;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.SendMessage;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        private async void LoadReportTemplate(Usage usage)
        {
            try
            {
                // Sorts by language with the settings comparer and then by display name. HasFlag
                // keeps a template only if its Usage has every bit set in usage. Templates with no
                // Usage are dropped. The query runs lazily, so SelectionName is written on the
                // source objects when a collection is built from models.
                var models = _reportTemplateManager.GetReportTemplates().OrderBy(x => x.Language, new SettingViewModel.TemplateLanguageComparer()).ThenBy(x => x.DisplayName).Where(x =>
            {
                if (!x.Usage.HasValue) return false;
                return x.Usage.Value.HasFlag(usage);
            }).Select(x =>
            {
                if (!string.IsNullOrEmpty(x.Language))
                {
                    var languageEnum = _enumHelper.GetEnumDescription(_langManager.GetLanguage(x.Language));
                    // If the language description is "English" and DisplayName is "Liver",
                    // SelectionName becomes "[ English ] Liver".
                    x.SelectionName = "["+" "+languageEnum+" "+"]"+" "+x.DisplayName;
                }
                else
                {
                    x.SelectionName = x.DisplayName;
                }
                return x;
            });
                    // When GetLicenseModel returns true, only templates flagged Professional are
                    // kept. Otherwise Professional templates are excluded and a single
                    // ReportOtherType is chosen.
                    if (GetLicenseModel()) 
                    {
                        models = models.Where(x => x.LicenseModel.HasFlag(LicenseModeEnum.Professional));
                        ReportTemplates = new ObservableCollection<ReportTemplateModel>(models);
                    }
                    else
                    {
                        models = models.Where(x => !x.LicenseModel.HasFlag(LicenseModeEnum.Professional));

                        // Both flags must be on to list NewEvaluationParameterReport templates;
                        // otherwise only Default templates are listed.
                        if(IsEnableNewIndicationValue && IsEnableIndicationReport)
                        {
                            ReportTemplates =new ObservableCollection<ReportTemplateModel>(models.Where(t => t.ReportOtherType == ReportOtherType.NewEvaluationParameterReport));
                        }
                        else
                        {
                            ReportTemplates = new ObservableCollection<ReportTemplateModel>(models.Where(t => t.ReportOtherType == ReportOtherType.Default));
                        }
                    }

                

                // An existing selection is kept. A new one prefers the template whose File equals
                // GetReportTemplate(), falling back to the first entry.
                if (ReportTemplates?.Any() == true && SelectedReportTemplate == null)
                {
                    var reportFile = GetReportTemplate();
                    if (ReportTemplates.Any(x => x.File == reportFile))
                        SelectedReportTemplate = ReportTemplates.First(x => x.File == reportFile);
                    else
                    {
                        SelectedReportTemplate = ReportTemplates.FirstOrDefault();
                    }
                }
                RaisePropertyChanged(nameof(ReportTemplates));
                RaisePropertyChanged(nameof(SelectedReportTemplate));
            }
            catch (Exception ex)
            {
                // Errors are only logged. Because the method is async void, callers cannot observe
                // a failure.
                _log.Error("加载报告模板异常 LoadReportTemplate()",ex);
            }
        }

        private async Task LoadExam(ExamViewModel value)
        {
            await LoadElasticImages(SelectedExam);
        }

        private async Task LoadDictionaryItem(ExamViewModel value)
        {
            await LoadDictItemsAsync();
        }

        private async Task LoadMedicalValues(ExamViewModel value)
        {
            await SelectedExamLoadScoreMedicalValues();
        }

        private async Task ReloadPublishedReports(ExamViewModel value)
        {
            
            // The published report state is refreshed first, so CanShowPublishedReport is current
            // when it is checked below.
            await RaiseShowPublishedReport();
            this.Refresh();
            ScoreMedicalReportSource = null;
            if (!CanShowPublishedReport) SetSelectedExam(SelectedExam);
        }

        private async Task ShowValidationMessageTipOnLoaded(ExamViewModel value)
        {
            // The 200 ms wait and ApplicationIdle priority let the view finish loading before
            // ShowEValueAlarm runs on the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(200));
            ExecuteOnUIThread(() => ShowEValueAlarm(value?.Stiffness, value?.ReportStatus), DispatcherPriority.ApplicationIdle);
        }
    }
}
