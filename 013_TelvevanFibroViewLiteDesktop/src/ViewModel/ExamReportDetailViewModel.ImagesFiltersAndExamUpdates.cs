/*
 * Finds the ultrasound image folders for the selected exam and restores which images were chosen
 * for it. It also generates and saves doctor comments, switches the selected exam and binds a
 * patient to it, and builds historical-exam chart data and the time filters for the exam list. It
 * keeps a snapshot of edited fields to drive Save, copies updated timestamps into the exam list,
 * and copies exam edits to the linked worklist entry. Most methods share SelectedExam, Exams and
 * UpdateExamDateTime, and much of the UI work is queued at ApplicationIdle priority.
 * BuildFilterList must run before RefreshFilterList does anything. IsDirty only means something
 * after ResetObservableFields has taken its snapshot.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading.Tasks;

using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.Core.Data;

using Telerik.ReportViewer.Wpf;
using Telerik.Reporting;
using Telerik.ReportViewer.Common;

using Telvevan.FSConnect.Localization;
using Telerik.Reporting.Processing;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// 影像路径
        /// </summary>
        private async Task LoadUSImagesDirs()
        {
            // Fills Dirs with the subfolders holding ultrasound images for SelectedExam. Then, on
            // the UI thread, it rebuilds SelectedUSImages from the semicolon-separated path list
            // in SelectedExam.USImages. _isTransferring is set here and cleared on every exit
            // path, including the outer catch.
            try
            {
                // 设置正在传输中
                _isTransferring = true;
                bool canEnableUSApp = _configuration.GetValue<bool>("CanEnableUSView");

                // When the ultrasound view is disabled the method clears _isTransferring and
                // returns; otherwise it is reset inside the UI-thread block further down.
                if (!canEnableUSApp)
                {
                    _isTransferring = false;
                    return;
                }

                Patient patient = SelectedExam?.Patient;
                if (patient == null)
                {
                    _isTransferring = false;
                    return;
                }

                // Dirs is cleared first, so it stays null when neither the server folder nor the
                // local folder exists, instead of keeping the previous exam's folders.
                Dirs = null;
                IWorkspace workspace = _container.Resolve<IWorkspace>();
                // The server key and the folder name below both come from Source with ".fibx2"
                // removed and then trimmed, e.g. "A123.fibx2 " becomes "A123".
                var usImageList = await LoadServerUsImage(SelectedExam.Source.Replace(".fibx2", "").Trim());
                // Only a non-empty list takes this branch; the local "us/<patient ID>" folder is
                // used when the server returns null or an empty list.
                if (usImageList != null && usImageList.Count > 0)
                {
                    var t = SelectedExam.ExamTime;
                    string workD = t.ToString();
                    string sourName = SelectedExam.Source.Replace(".fibx2", "").Trim(); 
                    var workDir = $"{workspace.Root.FullName}/usExam/{sourName}";
                    // Server data is written only when usExam/<source> does not exist yet. If the
                    // folder is already there, nothing from the list is written and the existing
                    // contents are listed as they are.
                    if (!Directory.Exists(workDir))
                    {
                        var workfile = workspace.GetFolder("usExam/" + sourName);                        
                        foreach (var item in usImageList)
                        {
                            // Each entry's fileName is used both as a subfolder and as the file
                            // name inside it, e.g. "img1.jpg" is written to
                            // usExam/A123/img1.jpg/img1.jpg. This gives each image its own
                            // directory for Dirs to list.
                            string fName = item["fileName"]?.ToString();
                            string timespanName = fName;
                            string fileDir = Path.Combine((workfile.FullName), fName);
                            string filePath = Path.Combine(fileDir, timespanName.ToString());
                            // Both paths are resolved to full paths and must stay under the exam
                            // folder. A name such as "..\x" resolves outside it, so the entry is
                            // logged and skipped rather than written.
                            if (!IsInsideFolder(workfile.FullName, fileDir) || !IsInsideFolder(workfile.FullName, filePath))
                            {
                                _log.Error("Skipped ultrasound image with invalid file name: " + fName);
                                continue;
                            }
                            // File.WriteAllBytes needs the per-image folder to exist before it can
                            // write the file.
                            workspace.GetFolder("usExam/" + sourName + "/" + fName);

                            string fileData = item["fileData"]?.ToString();
                            // A null or malformed base64 fileData throws here. The outer catch
                            // then shows the error and clears _isTransferring, and the remaining
                            // entries are not written.
                            byte[] arr = Convert.FromBase64String(fileData);
                            File.WriteAllBytes(filePath, arr);
                        }
                    }

                    // Dirs holds the per-image subfolders, not the image files themselves.
                    var dirPath = Path.Combine(workspace.GetFolder("usExam").FullName, sourName);
                    if (Directory.Exists(dirPath))
                    {
                        Dirs = new DirectoryInfo(dirPath).GetDirectories();
                    }
                }
                else
                {
                    // Fallback lookup under the local "us" folder by patient ID, e.g. patient ID
                    // 42 gives us/42.
                    DirectoryInfo folder = workspace.GetFolder("us");
                    string id = string.Format("{0}", patient.ID);
                    string tempPath = Path.Combine(folder.FullName, id);
                    if (Directory.Exists(tempPath))
                    {
                        Dirs = new DirectoryInfo(tempPath).GetDirectories();
                    }
                }
                // With no saved selection, _isTransferring is cleared at once. Otherwise it stays
                // set until the queued UI-thread work runs at ApplicationIdle priority.
                if (SelectedExam?.USImages != null)
                {
                    ExecuteOnUIThread(() =>
                    {
                        // Matches are collected in a new collection and assigned once at the end,
                        // so SelectedUSImages is replaced in one step instead of changing item by
                        // item.
                        var selectedUSImages = new ObservableCollection<FileInfo>();
                        string filesS = SelectedExam?.USImages;
                        SelectedUSImages.Clear();
                        _isTransferring = false;

                        // E.g. "C:\a.jpg;C:\b.jpg;" splits into three parts; the trailing empty
                        // part is skipped by the check below.
                        var files = filesS.Split(new char[] { ';' });
                        foreach (var file in files)
                        {
                            if (!String.IsNullOrEmpty(file))
                            {
                                try
                                {
                                    // A path is kept only if the file still exists and USImages
                                    // holds a FileInfo whose FullName is exactly the same string.
                                    // Other paths are dropped without a message.
                                    if (File.Exists(file))
                                    {
                                        var item = USImages?.FirstOrDefault(f => f.FullName == file);
                                        if (item != null)
                                        {
                                            if (SelectedUSImages?.Contains(item) == false)
                                            {
                                                selectedUSImages?.Add(item);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one path is shown and the loop moves on to the
                                    // next path.
                                    ShowErrorMessage(ex);
                                }
                            }
                        }
                        SelectedUSImages = selectedUSImages;
                    }, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    _isTransferring = false;
                }
            }
            catch (Exception ex)
            {
                _isTransferring = false;
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// 加载超声影像
        /// </summary>
        /// <param name="sourcePathName"></param>
        /// <returns></returns>
        private async Task<List<dynamic>> LoadServerUsImage(string sourcePathName)
        {
            // Returns the service's list unchanged. Callers read each entry by its "fileName" and
            // "fileData" keys.
            return await _examService.GetReportsUS(sourcePathName);
        }

        /// <summary>
        /// True only when path resolves to a location below baseFolder, compared
        /// case-insensitively. The appended separator means "…\A1234" is not counted as inside
        /// "…\A123", and "…\A123" itself is not inside "…\A123\" either.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears isNewExam and starts CreateComments on the thread pool without waiting for it, so
        /// this returns before the comment exists. Errors raised inside that task do not reach this
        /// catch, which only rethrows.
        /// </summary>
        private void AutoCreateComment(ExamViewModel exam)
        {
            try
            {
                _log.Info("自动生成医师意见执行 - AutoCreateComment");

                isNewExam = false;

                Task.Run(async () =>
                {
                    await CreateComments(exam);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task CreateComments(ExamViewModel examViewModel)
        {
            // Overwrites any existing comment on the passed view model; a failed script leaves it
            // as it is, and an empty result skips saving and refreshing entirely.
            var comments = OnCreateComments(examViewModel);
            if (comments == null)
            {
                return;
            }
            examViewModel.Comments = comments;
            if (!string.IsNullOrEmpty(examViewModel.Comments))
            {
                // The exam and its new comment text are sent together. A false result only logs an
                // error; the timestamp and the view are then left untouched.
                bool updateCommentsResult = await _examService.UpdateComment(new Tuple<Exam, string>(examViewModel.GetExam(), examViewModel.Comments));
                if (!updateCommentsResult)
                {
                    _log.Error("患者 - " + examViewModel.PatientName + "，生成报告建议失败");
                }
                else
                {
                    // 获取实时条目时间戳.
                    Exam tempExamByDB = await _examService.GetById(examViewModel.UID);
                    // The timestamp is copied only when the re-read exam carries the same UID.
                    // UpdateExamDateTime then records which exam changed and its new timestamp.
                    if (tempExamByDB != null && tempExamByDB.ExamUID == examViewModel.UID)
                    {
                        examViewModel.Timestamp = tempExamByDB?.Timestamp;

                        // 记录测量报告的更新
                        UpdateExamDateTime = new KeyValue<string, DateTime?>()
                        {
                            Key = examViewModel.UID,
                            Value = tempExamByDB?.Timestamp
                        };
                    }

                    // Refresh View.
                    var tempExamVM = Exams.Find(e => e.UID == examViewModel.UID);
                    // The matching entry in Exams receives the text only when its own Comments is
                    // empty. tempExamVM is null when the exam is not in Exams, and it is passed to
                    // SetReportSource as it is.
                    if (tempExamVM != null && string.IsNullOrEmpty(tempExamVM.Comments))
                    {
                        tempExamVM.Comments = examViewModel.Comments;
                    }
                    examViewModel?.ResetObservableFields();
                    RaisePropertyChanged("Exams");
                    SetReportSource(tempExamVM);
                }
            }
        }

        /// <summary>
        /// 保存检查后，更新实时的时间戳.
        /// </summary>
        /// <param name="examviewmodel"></param>
        private async Task UpdateTimeSpanSaveExam(ExamViewModel examviewmodel, string comment)
        {
            try
            {
                if (examviewmodel != null)
                {
                    // Re-reads the saved exam so the view model gets its current Timestamp and
                    // record. A null result makes the next line throw, which the catch shows and
                    // logs.
                    var retExam = await _examService.GetById(examviewmodel.UID);
                    examviewmodel.Timestamp = retExam.Timestamp;
                    examviewmodel._exam = retExam;
                    examviewmodel.Comments = comment;
                }
            }
            catch (Exception e)
            {
                ShowMessage(e.Message);
                _log.Error(e.Message);
            }
        }

        /// <summary>
        /// A null exam clears the report sources and scores and stops there. An unassigned exam
        /// that is not a clinical study opens the bind-patient dialog. Otherwise SupplementData
        /// runs on the UI thread and SetReportSource runs on a background task. The callback is
        /// forwarded only on that last path.
        /// </summary>
        public void SetSelectedExam(ExamViewModel exam, Action callback = null)
        {
            SelectedExam = exam;
            RaisePropertyChanged("SelectedExam");

            if (SelectedExam == null)
            {
                ReportSource = null;
                ScoreMedicalReportSource = null;
                PatientScores = null;
                return;
            }


            // IsClinicalStudy != true treats a null value the same as false.
            if (!SelectedExam.IsAssigned && SelectedExam?.IsClinicalStudy != true)
            {
                ExecuteOnUIThread(() =>
                {
                    OpenBindPatient(BindPatientResult);
                }, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                ExecuteOnUIThread(() =>
                {
                    SupplementData();
                    Task.Factory.StartNew(() =>
                    {
                        SetReportSource(exam, callback);
                    });
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private void SetReportStatusRelated()
        {
            if (SelectedExam == null)
            {
                return;
            }

            // Assigned allows only recall. Draft and every other status allow only publish.
            switch (SelectedExam.ReportStatus)
            {
                case ReportStatus.Assigned:
                    CanPublish = false;
                    CanRecall = true;
                    break;
                case ReportStatus.Draft:
                    CanPublish = true;
                    CanRecall = false;
                    break;
                default:
                    CanPublish = true;
                    CanRecall = false;
                    break;
            }
        }

        /// <summary>
        /// Declared async void, so callers such as UpdatePatientInfo cannot await it; failures are
        /// only logged. It builds the chart model from the patient's past exams in date order.
        /// </summary>
        private async void SetHistoricalExamsChartData()
        {
            try
            {
                var chartViewModel = new HistoricalExamChartViewModel(_container);

                if (SelectedExam != null)
                {
                    var examInfo = _selectedExam.GetExam();

                    if (examInfo.PatientId != null)
                    {
                        var historicalExams = await _examService.GetHistoricalExamsByPatient(examInfo.PatientId);
                        // Exams without a date sort first and are charted with a default
                        // DateTimeOffset. A missing CAP or stiffness becomes 0.
                        foreach (var he in historicalExams.OrderBy(x => x.Date))
                        {
                            var historicalExam = new HistoricalExamViewModel(_container, this)
                            {
                                ExamUID = he.ExamUID,
                                Date = he.Date.HasValue ? he.Date.Value.ToLocalTime() : new DateTimeOffset(),
                                PatientID = he.PatientId,
                                CAPMedian = he.CAP == null ? 0 : he.CAP.Value,
                                StiffnessMedian = he.StiffnessMedian == null ? 0.0 : he.StiffnessMedian.Value
                            };

                            // For spleen exams the stiffness value moves to the spleen series,
                            // e.g. stiffness 20.5 becomes SpleenStiffnessMedian 20.5 with
                            // StiffnessMedian and CAPMedian both 0.
                            if (he.ExamType == ExamType.Spleen)
                            {
                                historicalExam.CAPMedian = 0;
                                historicalExam.SpleenStiffnessMedian = historicalExam.StiffnessMedian;
                                historicalExam.StiffnessMedian = 0;
                            }

                            chartViewModel.HistoricalExams.Add(historicalExam);
                            // A value of 0 means no reading, so an exam joins a Y axis series only
                            // when that median is nonzero. A measured 0 is never plotted.
                            if (historicalExam.CAPMedian != 0)
                            {
                                chartViewModel.Y1AxisData.Add(historicalExam);
                            }
                            if (historicalExam.StiffnessMedian != 0.0)
                            {
                                chartViewModel.Y2AxisData.Add(historicalExam);
                            }
                            if (historicalExam.SpleenStiffnessMedian != 0)
                            {
                                chartViewModel.Y3AxisData.Add(historicalExam);
                            }
                        }
                    }

                    chartViewModel.SelectedExam = SelectedExam;
                    // The chart is shown only when there are at least two historical exams.
                    chartViewModel.IsHistoricalExamChartVisable = chartViewModel?.HistoricalExams.Count > 1;
                    // A chart model already attached to the exam is kept. The new one is attached
                    // only when none exists.
                    if (SelectedExam?.ChartViewModel == null)
                    {
                        SelectedExam.ChartViewModel = chartViewModel;
                    }
                }
                RaisePropertyChanged("SelectedExam");
                RaisePropertyChanged("HasPrev");
                RaisePropertyChanged("HasNext");
                RaisePropertyChanged("IsHistoricalExamChartVisable");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void BindPatientResult(ChildWindowResult r)
        {
            // An accepted dialog with a Patient payload goes through UpdatePatientInfo, which sets
            // the report source itself. Otherwise the report is set for the exam unchanged.
            // SupplementData is called in both cases.
            if (r.Result == true && r.Payload is Patient)
            {
                var patient = (Patient)r.Payload;
                UpdatePatientInfo(patient);
            }
            else
            {
                SetReportSource(SelectedExam);
            }
            SupplementData();
        }

        private void UpdatePatientInfo(Patient patient)
        {
            // Runs on the UI thread at idle priority and does nothing for a null patient. Without
            // a selected exam, only the Save state, the chart refresh and the view model's own
            // birth date and patient info are updated.
            ExecuteOnUIThread(() =>
            {
                if (patient != null)
                {
                    if (SelectedExam != null)
                    {
                        SelectedExam.UpdatePatient(patient);
                        SetReportSource(SelectedExam);
                        SelectedExam.DateOfBirth = patient.DateOfBirth;
                    }

                    SaveCommand.RaiseCanExecuteChanged();
                    // The chart is rebuilt on a background task after the patient change, because
                    // it depends on the patient ID.
                    Task.Factory.StartNew(SetHistoricalExamsChartData);
                    DateOfBirth = patient.DateOfBirth;
                    SetPatientInfo();
                }
            }, DispatcherPriority.ApplicationIdle);
        }

        public void RefreshFilterList()
        {
            // Does nothing until BuildFilterList has created the filters.
            if (_filters == null)
            {
                return;
            }

            // Check if DB has changed, fetch again if so.
            if (_serviceManager.IsConnected)
            {
                // When the connection reports a changed database, the list is cleared and reloaded
                // in the background with LoadExamWithPage(30, 0). Exams is replaced only when the
                // load returns a list.
                if (_serviceManager.IsNeedRefresh)
                {
                    ClearExamList();
                    Task.Run(async () =>
                    {
                        var retExams = await LoadExamWithPage(30, 0);
                        if (retExams != null)
                        {
                            Exams = new ObservableCollection<ExamViewModel>(retExams);
                        }
                    });
                    // The flag is cleared as soon as the reload is started, not when it finishes.
                    _serviceManager.IsNeedRefresh = false;
                }
            }
            
            // Re-evaluates the commands whose availability depends on the list and the selection.
            this.OnPropertyChanged("RefreshFilterList");
            SaveCommand.RaiseCanExecuteChanged();
            ExportExamCommand.RaiseCanExecuteChanged();
            AssignWorklistCommand.RaiseCanExecuteChanged();
            AssignPatientCommand.RaiseCanExecuteChanged();
        }

        public void BuildFilterList()
        {
            // Builds the filters only once; later calls return immediately. The first filter,
            // Today, becomes the selection.
            if (_filters != null)
            {
                return;
            }

            var filters = new ObservableCollection<ExamFilter>
            {
                new ExamFilter
                {
                    // All five predicates exclude exams whose IsDeleted is set. Each predicate
                    // compares Date with a local cutoff converted to UTC. TimeRange is computed on
                    // its own terms: e.g. at 15:00 the seven-day predicate starts at 15:00 seven
                    // days back, while its TimeRange starts at local midnight. The one-year
                    // TimeRange uses UtcNow.
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_Today,
                    Predicate = e => e.Date > DateTime.Now.Date.ToUniversalTime() && e.IsDeleted == null,
                    TimeRange = new TimeRange { From = DateTime.Today }
                },

                new ExamFilter
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastSevenDays,
                    Predicate = e => e.Date > DateTime.Now.AddDays(-7).ToUniversalTime() && e.IsDeleted == null,
                    TimeRange = new TimeRange { From = DateTime.Today.AddDays(-7) }
                },

                new ExamFilter
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastThirtyDays,
                    Predicate = e => e.Date > DateTime.Now.AddDays(-30).ToUniversalTime() && e.IsDeleted == null,
                    TimeRange = new TimeRange { From = DateTime.Today.AddDays(-30) }
                },

                new ExamFilter
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastOneYear,
                    Predicate = e => e.Date > DateTime.Now.AddYears(-1).ToUniversalTime() && e.IsDeleted == null,
                    TimeRange = new TimeRange { From = DateTime.UtcNow.AddYears(-1) }
                },

                new ExamFilter
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_All,
                    Predicate = e => e.IsDeleted == null,
                    TimeRange = new TimeRange(),
                }
            };

            Filters = filters;
            SelectedFilter = _filters[0];
        }

        public void PostStatusMessage()
        {
        }

        public DateTime? Today
        {
            get
            {
                // Local midnight of the current day, evaluated anew on every read.
                return DateTime.Now.Date;
            }
        }

        public ZoomMode ZoomMode
        {
            get
            {
                return _zoomMode;
            }
            set
            {
                // Notifies only when the value actually changes.
                if (_zoomMode != value)
                {
                    _zoomMode = value;
                    OnPropertyChanged("ZoomMode");
                }
            }
        }

        /// <summary>
        /// Takes the baseline that IsDirty compares against and clears the manual change flag. Call
        /// it after the fields are loaded, or freshly loaded values will count as edits.
        /// </summary>
        public void ResetObservableFields()
        {
            isChangedIndication = false;
            _observedFields.Clear();
            _observedFields.Add("DateOfBirth", DateOfBirth);
            _observedFields.Add("Age", Age);
            _observedFields.Add("CheckDoctor", CheckDoctor);
            _observedFields.Add("SelectedIntercostaleSpace", SelectedIntercostaleSpace);
        }

        private bool IsObservableFieldChanged(string key, object value)
        {
            bool ret = false;
            if (_observedFields.ContainsKey(key))
            {
                // Null and empty string compare as equal, e.g. a snapshot of null and a current ""
                // is no change. A key missing from the snapshot never counts as changed.
                ret = !object.Equals(_observedFields[key] ?? string.Empty, value ?? string.Empty);
            }
            return ret;
        }

        public bool IsDirty
        {
            get
            {
                // True when any of the four snapshotted fields differs from its baseline, or
                // isChangedIndication has been set.
                return (IsObservableFieldChanged("DateOfBirth", DateOfBirth)
                    || IsObservableFieldChanged("Age", Age)
                    || IsObservableFieldChanged("CheckDoctor", CheckDoctor)
                    || isChangedIndication
                    || IsObservableFieldChanged("SelectedIntercostaleSpace", SelectedIntercostaleSpace));
            }
        }

        private bool OnSaveCanExecute()
        {
            // Save is enabled when either the selected exam or this view model has changes. A null
            // SelectedExam counts as unchanged.
            return (SelectedExam?.IsDirty ?? false) || IsDirty;
        }

        private async void OnSaveExecute()
        {
            // Saves whichever exam is selected at the moment the command runs.
            await OnSaveExecuteInternal(SelectedExam);
        }

        public KeyValue<string, DateTime?> UpdateExamDateTime { get; set; }

        private void updatePatientTS(DateTime newDateTime, int patientID)
        {
            // Eight hours are added to the given time, e.g. 01:30 becomes 09:30. The shifted value
            // is stored everywhere below.
            DateTime us = newDateTime.AddHours(8);
            // PatientId is a string, so the numeric ID is compared in text form, e.g. 42 matches
            // "42". Every matching exam that has a Patient is updated.
            IEnumerable<ExamViewModel> result = from p in Exams
                                                where p.PatientId == patientID.ToString()
                                                select p;
            if (result != null && result.Any())
            {
                foreach (var item in result)
                {
                    int index = Exams.IndexOf(item);
                    if (index > -1 && Exams[index].Patient != null)
                    {
                        Exams[index].Patient.Ts = us;
                    }
                }
            }
            // SelectedExam is updated and notified separately, including PatientTsDatetime,
            // because it may not be the same instance as the list entry.
            if (SelectedExam != null && SelectedExam.Patient != null && SelectedExam.PatientId == patientID.ToString())
            {
                SelectedExam.Patient.Ts = us;
                SelectedExam.PatientTsDatetime = us;
                RaisePropertyChanged("PatientTsDatetime");
                RaisePropertyChanged("SelectedExam");
            }
        }

        private void updateSelectExamTS(DateTime newDateTime, string examUID = "")
        {
            // Applies the same eight-hour shift as updatePatientTS. With a UID, the matching list
            // entry is updated, and SelectedExam and UpdateExamDateTime only when SelectedExam has
            // that UID. With no UID, the selected exam is used. With neither, nothing changes.
            DateTime us = newDateTime.AddHours(8);
            if (!string.IsNullOrEmpty(examUID))
            {
                ExamViewModel result = (from p in Exams
                                        where p.UID == examUID
                                        select p).FirstOrDefault();

                UpdateExamsList(us, result);

                if (SelectedExam != null && SelectedExam.UID == examUID)
                {
                    SelectedExam.Timestamp = us;

                    // 记录测量报告的更新
                    UpdateExamDateTime = new KeyValue<string, DateTime?>()
                    {
                        Key = SelectedExam.UID,
                        Value = us,
                    };
                }

            }
            else if (SelectedExam != null)
            {
                ExamViewModel tempSelectVM = (from p in Exams
                                              where p.UID == SelectedExam.UID
                                              select p).FirstOrDefault();

                UpdateExamsList(us, tempSelectVM);
                SelectedExam.Timestamp = us;

                // 记录测量报告的更新
                UpdateExamDateTime = new KeyValue<string, DateTime?>()
                {
                    Key = SelectedExam.UID,
                    Value = us,
                };
            }
        }

        private void UpdateExamsList(DateTime currentUpdateDateTime, ExamViewModel currentExam)
        {
            // A null exam, or one not found in Exams, leaves the list unchanged.
            if (currentExam != null)
            {
                int index = Exams.IndexOf(currentExam);
                if (index > -1)
                {
                    Exams[index].Timestamp = currentUpdateDateTime;
                }
            }
        }

        private async Task<bool> UpdateWorklist(Exam exam)
        {
            // Copies exam edits to the linked worklist entry and saves it. A missing worklist
            // returns true without saving. Any exception is shown as a notification and gives
            // false.
            try
            {
                var worklist = await _worklistSvc.GetById(exam.WorklistUid);
                if (worklist != null)
                {
                    // Patient numbers, bed and indication are copied every time. Names are
                    // compared and copied only when they differ.
                    worklist.InPatientNo = exam.InPatientCode;
                    worklist.OutPatientNo = exam.OutPatientCode;
                    worklist.BedNo = exam.BedCode;

                    if (worklist.ApplyDeptName != exam.ApplyDept)
                    {
                        worklist.ApplyDeptName = exam.ApplyDept;

                        // When a name changes, its code is looked up from the display value. If no
                        // code is found, the previous code stays even though the name has changed.
                        var externalID = await TryGetExternalIDFromDisplayValue((int)FieldType.Department, exam.ApplyDept);
                        if (!string.IsNullOrEmpty(externalID))
                        {
                            worklist.ApplyDeptCode = externalID;
                        }
                    }

                    if (worklist.OpDeptName != exam.ExamDept)
                    {
                        worklist.OpDeptName = exam.ExamDept;

                        var externalID = await TryGetExternalIDFromDisplayValue((int)FieldType.Department, exam.ExamDept);
                        if (!string.IsNullOrEmpty(externalID))
                        {
                            worklist.OpDeptCode = externalID;
                        }
                    }

                    worklist.Indication = exam.Indication;

                    if (worklist.OperatorName != exam.Operator)
                    {
                        worklist.OperatorName = exam.Operator;

                        var externalID = await TryGetExternalIDFromDisplayValue((int)FieldType.Operator, exam.Operator);
                        if (!string.IsNullOrEmpty(externalID))
                        {
                            worklist.OperatorNo = externalID;
                        }
                    }

                    if (worklist.ApplyDocName != exam.ReferringPhysician)
                    {
                        worklist.ApplyDocName = exam.ReferringPhysician;
                        // The referring physician's code is looked up with the Operator field
                        // type, the same type used for the operator.
                        var externalID = await TryGetExternalIDFromDisplayValue((int)FieldType.Operator, exam.ReferringPhysician);
                        if (!string.IsNullOrEmpty(externalID))
                        {
                            worklist.ApplyDocNo = externalID;
                        }
                    }

                    return await _worklistSvc.Update(worklist);
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
                return false;
            }
        }
    }
}
