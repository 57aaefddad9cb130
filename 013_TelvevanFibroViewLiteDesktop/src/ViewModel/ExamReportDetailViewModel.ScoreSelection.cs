/*
 * Drives the score and indication parts of the exam report detail view. It loads the indication
 * dictionary and the list of score types from services, then matches an exam's comma-separated
 * Indication text against that dictionary. Checking or unchecking a score type edits
 * medicTypeByScoreTypeReqs.ScoreTypes, then recomputes which index inputs (AST, ALT, PLT, TBIL,
 * ALB) are visible, starting from all collapsed. Selecting a saved patient score clears the
 * inputs, re-checks its score types and refills the index values from the stored record. Bound
 * collections are rebuilt inside ExecuteOnUIThread callbacks at ApplicationIdle priority, and
 * several methods catch exceptions and log them through _log.
 */
using System;
using System.Collections.Generic;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.Core.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds SelectedIndications for the given exam by matching its Indication tokens
        /// against AllIndicationItems, and keeps dictionaryItemsTemp as a field-by-field copy of
        /// the matches. A null exam leaves both temp lists cleared and the current
        /// SelectedIndications untouched. Exceptions are only logged.
        /// </summary>
        private void LoadMultIndication(ExamViewModel selectedExam)
        {
            try
            {
                // Both temp lists are emptied first, so an exam with no indications leaves no
                // copies from the previous exam.
                dictionaryItemsTemp2.Clear();
                dictionaryItemsTemp.Clear();
                if (selectedExam != null)
                {
                    string[] indications = selectedExam.ReportIndication;
                    if (!string.IsNullOrEmpty(selectedExam.Indication))
                    {
                        // Tokens are compared verbatim with no trimming. "A,B" gives "A" and "B",
                        // but "A, B" gives " B", which matches only an item whose Key,
                        // DisplayValue or Value is exactly " B".
                        indications = selectedExam.Indication.Split(',');
                    }
                    else
                    {
                        // An empty Indication means no selection. DisplayIndication is cleared and
                        // announced so the view drops its text, and the else branch below installs
                        // an empty collection.
                        indications = null;
                        DisplayIndication = null;
                        RaisePropertyChanged(nameof(DisplayIndication));
                    }
                    
                    if (indications != null)
                    {
                        string[] strSplit = indications;
                        // An item matches when any token equals its Key, DisplayValue or Value.
                        // The query is lazy, so it runs once for the Any check and again when the
                        // list is built in the callback.
                        var selected = AllIndicationItems?.Where(a =>
                            strSplit.Any(s => a.Key == s || a.DisplayValue == s || a.Value.Equals(s)));
                        // When nothing in the loaded dictionary matches, the exam's stored
                        // Indication is cleared. If AllIndicationItems is still null, selected is
                        // null, this check is skipped, and an empty list is shown.
                        if (selected != null && !selected.Any())
                        {
                            selectedExam.Indication = string.Empty;
                        }
                        ExecuteOnUIThread(() =>
                        {
                            // Distinct collapses repeats by DictionaryItem equality, so an item
                            // reached through two tokens, for example once by Key and once by
                            // DisplayValue, is listed once.
                            var indicationsList =
                                new List<DictionaryItem>(selected?.Distinct() ?? Enumerable.Empty<DictionaryItem>());
                            SelectedIndications = new ObservableCollection<DictionaryItem>(indicationsList);
                            // Removing before adding leaves exactly one handler on the new
                            // collection; the empty-collection branch uses the same pair.
                            SelectedIndications.CollectionChanged -= SelectedIndications_CollectionChanged;
                            SelectedIndications.CollectionChanged += SelectedIndications_CollectionChanged;
                            if (indicationsList.Any())
                            {
                                // dictionaryItemsTemp gets new DictionaryItem objects with the
                                // same eight fields, so later edits to the selected items do not
                                // reach this copy. It is replaced only when there are matches;
                                // otherwise it stays the empty list cleared above.
                                dictionaryItemsTemp = new List<DictionaryItem>(indicationsList.Select(item =>
                                    new DictionaryItem()
                                    {
                                        DictionaryID = item.DictionaryID,
                                        DisplayValue = item.DisplayValue,
                                        ExternalID = item.ExternalID,
                                        ID = item.ID,
                                        Key = item.Key,
                                        Ts = item.Ts,
                                        Value = item.Value,
                                        ValueType = item.ValueType
                                    }));
                            }
                        }, DispatcherPriority.ApplicationIdle);
                    }
                    else
                    {
                        ExecuteOnUIThread(() =>
                        {
                            SelectedIndications = new ObservableCollection<DictionaryItem>();
                            SelectedIndications.CollectionChanged -= SelectedIndications_CollectionChanged;
                            SelectedIndications.CollectionChanged += SelectedIndications_CollectionChanged;
                        }, DispatcherPriority.ApplicationIdle);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        public int SelectedExamIndex
        {
            get
            {
                return selectedExamIndex;
            }
            set
            {
                SetProperty(ref selectedExamIndex, value);
            }


        }

        /// <summary>
        /// Loads dictionary 1 and fills AllIndicationItems with one of two disjoint subsets, chosen
        /// by whether ExternalID contains "new". LoadMultIndication later matches against whichever
        /// subset is loaded. A null result leaves AllIndicationItems as it was.
        /// </summary>
        private async Task LoadIndications()
        {
            try
            {
                var indications = await _dictionaryItemService.Query(d => d.DictionaryID == 1, false);
                if (indications != null)
                {
                    ExecuteOnUIThread(() =>
                    {
                        // With both flags on, only items whose ExternalID contains "new" are kept.
                        // Otherwise only items with an empty ExternalID, or one without "new", are
                        // kept. Example: ExternalIDs "", "x" and "new1" give ["new1"] in the first
                        // case and ["", "x"] in the second.
                        if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                        {
                            AllIndicationItems = new ObservableCollection<DictionaryItem>(indications?.Where(i => !string.IsNullOrEmpty(i.ExternalID) && i.ExternalID.Contains("new")
                           ));
                        }
                        else
                        {
                            AllIndicationItems = new ObservableCollection<DictionaryItem>(indications?.Where(i => string.IsNullOrEmpty(i.ExternalID) || false.Equals(i.ExternalID?.Contains("new"))
                            ));
                        }
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
        /// <summary>
        /// Only changes tagged with this user's session trigger OnRefresh. A null event or change
        /// compares as null and returns, unless UserInfo.SessionID is null too.
        /// </summary>
        private void _patientNotification_OnPatientChanged(object sender, PatientEventArgs e)
        {
            if (UserInfo.SessionID != e?.PatientChange?.SessionID)
                return;
            OnRefresh();
        }

        /// <summary>
        /// Reloads the score-type list first. When the exam has no patient ID or no patient object,
        /// it clears the patient fields and disables every score type; otherwise it enables them
        /// all and copies the patient fields. An exception is logged and its message is shown to
        /// the user.
        /// </summary>
        public async Task ShowValidationScoreMessageTip()
        {
            try
            {
                if (SelectedExam == null)
                    return;

                if (SelectedExam != null)
                {
                    await LoadScoreIllustrate();
                    if (string.IsNullOrEmpty(SelectedExam?.PatientId) || SelectedExam?.Patient == null)
                    {
                        ResetPatientInfo();
                        if (ScoreIllustrates != null)
                        {
                            for (var i = 0; i < ScoreIllustrates.Count; i++)
                            {
                                ScoreIllustrates[i].IsEnabled = false;
                            }
                        }
                    }
                    else
                    {
                        ExecuteOnUIThread(() =>
                        {
                            if (ScoreIllustrates != null)
                            {
                                for (var i = 0; i < ScoreIllustrates.Count; i++)
                                {
                                    ScoreIllustrates[i].IsEnabled = true;
                                }
                            }
                        }, DispatcherPriority.ApplicationIdle);
                        // Patient fields are copied right after the enable callback is handed off,
                        // independent of when that callback runs.
                        SetPatientInfo();

                    }
                }

            }
            catch (Exception e)
            {
                _log.Error(e);
                this.ShowMessage(e.Message);
            }
        }

        /// <summary>
        /// Clears the five index texts only; visibility and the score-result texts are left to
        /// ResetMedicaVisibility and ResetMedica.
        /// </summary>
        private void ResetMedicaValue()
        {
            ASTValue = "";
            ALTValue = "";
            PLTValue = "";
            TBILValue = "";
            ALBValue = "";
        }

        private void ResetMedicaVisibility()
        {
            ALBVisibility = Visibility.Collapsed;
            ASTVisibility = Visibility.Collapsed;
            PLTVisibility = Visibility.Collapsed;
            TBILVisibility = Visibility.Collapsed;
            ALTVisibility = Visibility.Collapsed;


            // Each of the five changes is raised explicitly so the bound inputs collapse.
            RaisePropertyChanged(nameof(ALBVisibility));
            RaisePropertyChanged(nameof(ASTVisibility));
            RaisePropertyChanged(nameof(PLTVisibility));
            RaisePropertyChanged(nameof(TBILVisibility));
            RaisePropertyChanged(nameof(ALTVisibility));

        }

        private void ResetScoreUnChecked()
        {
            if (ScoreIllustrates != null && ScoreIllustrates.Count() > 0)
            {
                foreach (var item in ScoreIllustrates)
                {
                    item.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Copies the patient fields from SelectedExam and announces each one. With no exam every
        /// field becomes null, DM_New included, because the null-conditional skips GetDescription.
        /// </summary>
        private void SetPatientInfo()
        {
            PatientName = SelectedExam?.PatientName;
            DM_New = SelectedExam?.DM_New.GetDescription();
            DisplayAge = SelectedExam?.DisplayAge;
            Height = SelectedExam?.Height;
            Weight = SelectedExam?.Weight;
            Gender = SelectedExam?.Gender;
            Indication = SelectedExam?.Indication;
            RaisePropertyChanged(nameof(PatientName));
            RaisePropertyChanged(nameof(Gender));
            RaisePropertyChanged(nameof(DisplayAge));
            RaisePropertyChanged(nameof(DM_New));
            RaisePropertyChanged(nameof(Indication));
            RaisePropertyChanged(nameof(Height));
            RaisePropertyChanged(nameof(Weight));
        }

        /// <summary>
        /// Blanks the patient fields for an exam without a patient; Height and Weight become 0
        /// rather than null.
        /// </summary>
        private void ResetPatientInfo()
        {
            PatientName = string.Empty;
            DM_New = string.Empty;
            DisplayAge = string.Empty;
            Height = 0;
            Weight = 0;
            Gender = null;
            Indication = string.Empty;
            RaisePropertyChanged(nameof(Gender));
        }

        /// <summary>
        /// Full reset: unchecks every score type, clears and collapses the five index inputs, then
        /// blanks the seven score-result texts.
        /// </summary>
        private void ResetMedica()
        {
            ResetScoreUnChecked();
            ResetMedicaValue();
            ResetMedicaVisibility();

            CAPValue = "";
            LSMValue = "";
            FIB4Value = "";
            FASTValue = "";
            AMAPValue = "";
            AGILE3Value = "";
            AGILE4Value = "";
        }

        /// <summary>
        /// Shows a saved patient score. It clears checks, index values, visibility and ScoreTypes,
        /// stores the model in lastSelectedPatientScorce, then loads the record by RecordID. Only a
        /// record with both ScoreTypeList and ScoreDetail updates the view; otherwise everything
        /// stays cleared. Being async void, callers cannot await it.
        /// </summary>
        private async void SelectedPatientScore(PatientScoreTempViewModel model)
        {
            ResetScoreUnChecked();
            ResetMedicaValue();
            ResetMedicaVisibility();
            medicTypeByScoreTypeReqs.ScoreTypes.Clear();
            lastSelectedPatientScorce = model;

            var scoreCaculatorRecordModel = await _scoreIllustrateService.GetScoreCaculatorRecord(model.RecordID);
            if (scoreCaculatorRecordModel != null && scoreCaculatorRecordModel.ScoreTypeList != null && scoreCaculatorRecordModel.ScoreDetail != null)
            {
                foreach (var i in scoreCaculatorRecordModel.ScoreTypeList)
                {
                    // Enum member names are mapped to the display names used in
                    // ScoreIllustrates.Name, for example FIB4 to "FIB-4" and AGILE3 to "Agile 3".
                    // Names not listed in the switch pass through unchanged.
                    var scoreName = System.Enum.GetName(typeof(Telvevan.Core.Data.ScoreIllustrateEnum), i);
                    switch (scoreName)
                    {
                        case "FIB4":
                            {
                                scoreName = "FIB-4";
                            }
                            break;
                        case "AMAP":
                            {
                                scoreName = "aMAP";
                            }
                            break;
                        case "FAST":
                            {
                                scoreName = "Fast";
                            }
                            break;
                        case "AGILE3":
                            {
                                scoreName = "Agile 3";
                            }
                            break;
                        case "AGILE4":
                            {
                                scoreName = "Agile 4";
                            }
                            break;
                    }
                    // Checks the first entry whose Name equals the mapped name. This requires
                    // ScoreIllustrates to be loaded and to contain that name.
                    ScoreIllustrates.Where(s => s.Name == scoreName).FirstOrDefault().IsChecked = true;
                    RaisePropertyChanged("score");
                    RaisePropertyChanged("ScoreIllustrates");
                }
                // Each detail's Result is written to the index text chosen by its MedicalType.
                // Other types are ignored, and a later detail of the same type overwrites an
                // earlier one.
                foreach (var i in scoreCaculatorRecordModel.ScoreDetail)
                {
                    switch (i.MedicalType)
                    {
                        case MedicalIndexIllustrateEnum.AST:
                            ASTValue = i.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.ALT:
                            ALTValue = i.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.PLT:
                            PLTValue = i.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.TBIL:
                            TBILValue = i.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.ALB:
                            ALBValue = i.Result.ToString();
                            break;
                    }
                }
                RaisePropertyChanged(nameof(CanRecallScoreReport));
                await RaiseShowPublishedReportScore();
            }
        }

        /// <summary>
        /// Makes the index inputs visible for the types in ScoreTypes. It only ever sets Visible,
        /// so callers collapse everything first. Example: {AMAP} shows TBIL, ALB and PLT; {FIB4}
        /// shows AST, PLT and ALT; an empty set leaves all five collapsed.
        /// </summary>
        private void SetScoreIllustrateVisibility()
        {
            if (medicTypeByScoreTypeReqs != null && medicTypeByScoreTypeReqs.ScoreTypes != null)
            {

                // AST is needed by FAST, FIB4, AGILE3 and AGILE4.
                if (
                      medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.FAST)
                      ||
                      medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.FIB4)
                      ||
                     medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE3)
                      ||
                     medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE4)
                  )
                {
                    ASTVisibility = Visibility.Visible;
                    RaisePropertyChanged(nameof(ASTVisibility));

                }
                if (
                       medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AMAP)
                   )
                {
                    TBILVisibility = Visibility.Visible;
                    RaisePropertyChanged(nameof(TBILVisibility));
                    ALBVisibility = Visibility.Visible;
                    RaisePropertyChanged(nameof(ALBVisibility));
                }
                if (
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AMAP)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE3)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE4)
                   )
                {
                    PLTVisibility = Visibility.Visible;
                    RaisePropertyChanged(nameof(PLTVisibility));
                }
                if (
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.FIB4)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE3)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE4)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AMAP)
                   )
                {
                    PLTVisibility = Visibility.Visible;
                    RaisePropertyChanged(nameof(PLTVisibility));
                }

                // ALT is needed by FIB4, AGILE3 and AGILE4, but not by FAST or AMAP.
                if (
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.FIB4)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE3)
                        ||
                        medicTypeByScoreTypeReqs.ScoreTypes.Contains(ScoreIllustrateEnum.AGILE4)
                   )
                {
                    ALTVisibility = Visibility.Visible;
                    RaisePropertyChanged(nameof(ALTVisibility));
                }
            }
        }

        /// <summary>
        /// Removes the unchecked type from ScoreTypes and recomputes visibility from the types that
        /// remain. If ID is not a defined ScoreIllustrateEnum value, the reset above still runs and
        /// every index input stays collapsed.
        /// </summary>
        private void OnUnSelectedScoreIllustrate(ScoreIllustrateViewModel model)
        {
            if (model == null)
            {
                return;
            }
            else
            {
                ResetMedicaVisibility();
                if (Enum.IsDefined(typeof(ScoreIllustrateEnum), model.ID))
                {
                    if (Enum.TryParse(model.ID?.ToString(), out ScoreIllustrateEnum scoreIllustrateEnum))
                    {
                        medicTypeByScoreTypeReqs.ScoreTypes.Remove(scoreIllustrateEnum);
                    }
                    SetScoreIllustrateVisibility();
                }
            }
        }

        /// <summary>
        /// Adds the checked type to ScoreTypes once, since the Contains check keeps the list free
        /// of duplicates, then recomputes visibility. Each visible input is therefore needed by at
        /// least one checked type.
        /// </summary>
        private void OnSelectedScoreIllustrate(ScoreIllustrateViewModel model)
        {

            if (model == null)
            {
                return;
            }
            else
            {
                ResetMedicaVisibility();
                if (Enum.IsDefined(typeof(ScoreIllustrateEnum), model.ID))
                {
                    if (Enum.TryParse(model.ID?.ToString(), out ScoreIllustrateEnum scoreIllustrateEnum))
                    {
                        if (!medicTypeByScoreTypeReqs.ScoreTypes.Contains(scoreIllustrateEnum))
                        {
                            medicTypeByScoreTypeReqs.ScoreTypes.Add(scoreIllustrateEnum);
                        }
                    }
                    SetScoreIllustrateVisibility();
                }
            }
        }

        /// <summary>
        /// Replaces ScoreIllustrates with a fresh wrapper for each service item; a null or empty
        /// result keeps the existing list. Select is lazy, so the wrappers are built when the
        /// collection is constructed inside the callback.
        /// </summary>
        private async Task LoadScoreIllustrate()
        {
            var scoreIllustrateLists = await _scoreIllustrateService.GetAllScoreIllustrates();
            if (scoreIllustrateLists != null && scoreIllustrateLists.Count() > 0)
            {
                var scores = scoreIllustrateLists.Select(s =>
                    {
                        return new ScoreIllustrateViewModel(s);
                    }
                );
                ExecuteOnUIThread(() =>
                {
                    ScoreIllustrates = new ObservableCollection<ScoreIllustrateViewModel>(scores);
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Converts a stored index value and turns CreateTime into local time; MedicalIllustrateID
        /// is not set here.
        /// </summary>
        public ScoreMedicalValueModel ToScoreMedicalValueModel(ScoreMedicalIndexValue score)
        {
            return new ScoreMedicalValueModel()
            {
                ID = score.ID,
                PatientID = score.PatientID,
                Result = score.Result,
                Notes = score.Notes,
                CreateTime = score.CreateTime.ToLocalTime(),
            };
        }

        /// <summary>
        /// Queries the patient's score only when an exam with a non-empty patient ID is selected.
        /// </summary>
        private async Task SelectedExamLoadScoreMedicalValues()
        {
            if (SelectedExam != null && !string.IsNullOrEmpty(SelectedExam.PatientId))
            {
                var scoreResult = await _scoreMedicalService.GetPatientScore(SelectedExam.PatientId.ToInt(), SelectedExam.UID);
            }
        }

        /// <summary>
        /// Fetches the index values for item and the selected patient on a thread-pool task, so
        /// this method returns before the list changes. Values whose ID is already present are
        /// skipped: existing IDs {3} and fetched IDs {3, 5} add only 5. After each add the list is
        /// replaced with a newest-first copy.
        /// </summary>
        private void GetScoreMedicalValueModel(Model.ScoreMedicalModel item)
        {
            Task.Run(async () =>
            {
                var values = await _scoreMedicalValueService.GetMedicalIndexValueList(item.ID, Convert.ToInt32(SelectedExam.PatientId));
                if (values != null)
                {
                    foreach (var value in values)
                    {
                        if (!item.ScoreMedicalValueModels.Where(s => s.ID == value.ID).Any())
                        {
                            item.ScoreMedicalValueModels.Add(
                            new ScoreMedicalValueModel()
                            {
                                ID = value.ID,
                                Result = value.Result,
                                Notes = value.Notes,
                                CreateTime = value.CreateTime.ToLocalTime(),
                                PatientID = Convert.ToInt32(SelectedExam.PatientId),
                                MedicalIllustrateID = item.ID
                            });
                            item.ScoreMedicalValueModels = new List<ScoreMedicalValueModel>(item.ScoreMedicalValueModels.OrderByDescending(i => i.CreateTime));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Opens AddScoreView at 830 by 550 through a container-resolved ChildWindowCommand. It
        /// passes a list copy of ScoreMedicalIndexIllustrates (null when that is null), with action
        /// as the close callback.
        /// </summary>
        private void OpenAddScoreView(Action<ChildWindowResult> action)
        {
            _container.Resolve<ChildWindowCommand>(new Telvevan.Core.NamedParameter("options", new OpenWindowOptions
            {
                View = "AddScoreView",
                Size = new Size(830, 550),
                Title = "添加指标或值",
                Callback = action
            })).Execute(ScoreMedicalIndexIllustrates?.ToList());
        }
        /// <summary>
        /// Handles the add window's result. Only a confirmed result whose payload is a
        /// ScoreMedicalModel sequence is used. The entry matching SelectedScoreMedical's ID gets a
        /// new list copied from the payload model with the same ID.
        /// </summary>
        private void AddScoreResult(ChildWindowResult r)
        {
            if (r.Result == true && r.Payload is IEnumerable<ScoreMedicalModel>)
            {
                var scoreMedicalModels = r.Payload as IEnumerable<ScoreMedicalModel>;
                if (scoreMedicalModels != null)
                {
                    foreach (var item in ScoreMedicalIndexIllustrates)
                    {
                        if (item.ID == SelectedScoreMedical?.ID)
                        {
                            var items = new List<ScoreMedicalValueModel>(scoreMedicalModels?.Where(s => s?.ID == SelectedScoreMedical?.ID).FirstOrDefault()?.ScoreMedicalValueModels);
                            item.ScoreMedicalValueModels = items;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Starts ExecuteAddScore on the thread pool without awaiting it, so the caller returns at
        /// once.
        /// </summary>
        private void AddScore()
        {
            Task.Run(async () => await ExecuteAddScore());
        }
    }
}
