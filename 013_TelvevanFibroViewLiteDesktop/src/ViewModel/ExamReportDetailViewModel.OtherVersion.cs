// Two members of ExamReportDetailViewModel from another version of the program, moved here from
// ExamReportDetailViewModel.Saving.cs (PublishExecuteInternal) and .ReportTemplateAndExamLoading.cs (HaveReliabilityValue) so that they can
// stay out of the build: nothing calls them, PublishInternal (.Publishing.cs) is the publish routine the screen uses, and
// both need services of that other version that exist nowhere (fvrecord record service, plugin custom actions,
// PDF font converter, exam/dictionary managers, reliability dictionaries).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using Autofac;
using Telerik.Windows.Controls;
using Telvevan.Core.Data;
using Telvevan.Core;
using Telvevan.FibroViewLite.Connectivity;
using System.Windows.Threading;
using Telvevan.QRCode;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System.Windows;
using Telvevan.Core.SystemInfo;
using System.IO.Compression;
using Telerik.Reporting.Processing;
using Telvevan.Core.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Management;
using Telvevan.Core.Presentation;
using static System.Enum;
using Telvevan.Scores;
using System.Windows.Controls;
using Telerik.Reporting;
using Telerik.ReportViewer.Common;
using Telerik.ReportViewer.Wpf;
using System.Collections.ObjectModel;
using log4net;
using Microsoft.Win32;
using Telvevan.FSConnect.Localization;
using Telvevan.Core.Acl;
using Telvevan.Core.Helper;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.SendMessage;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        async Task PublishExecuteInternal(ExamViewModel? examViewModel, bool isBatchPublish)
        {
            try
            {
                if (examViewModel == null)
                {
                    return;
                }

                // A future AST date stops publishing with an error notification before anything is
                // saved.
                if (examViewModel.ASTDate > DateTime.Now)
                {
                    ShowNotification(NotificationType.Error, "AST检查时间不可以晚于当前时间。", null);
                    return;
                }

                // A null CAPMedian becomes an empty string here, so this is a null test.
                // Publishing stops only when CAPMedian is null and CAPIQR is also null or 0. With
                // CAPMedian null and CAPIQR 3, publishing goes on.
                if (string.IsNullOrEmpty(examViewModel.CAPMedian + ""))
                {
                    if (examViewModel.CAPIQR == null || examViewModel.CAPIQR == 0)
                    {
                        ShowMessage("请填写CAP值");
                        return;
                    }
                }

                // Any report that is not ReportNonFinal is saved first, and a failed save ends
                // publishing. IsBusy is set before the save, and the finally block resets it on
                // every path.
                if (examViewModel.ReportStatus != ReportStatus.ReportNonFinal)
                {
                    ExecuteOnUIThread(() => { IsBusy = true; });

                    if (!await OnSaveExecuteInternal(examViewModel))
                    {
                        return;
                    }
                }

                // The second argument is true and the report's format and content come from
                // GetReport. The institution's external ID is copied from the first
                // physician-hospital dictionary item, if there is one.
                var report = await GetReport(examViewModel, true);
                DictionaryItemHelper? institution = dictionaryItemsPhysicianHospital.FirstOrDefault();
                if (institution != null)
                {
                    report.DictExternalName = institution.ExternalID;
                }

                if (report != null)
                {
                    byte[]? bytes = report.File;
                    List<byte[]> list = null;
                    // A report without file bytes ends a single publish here. A batch publish goes
                    // on with null bytes, so the record and the custom actions below can receive
                    // null data.
                    if (bytes == null && isBatchPublish == false)
                    {
                        return;
                    }

                    // Only .tif and .pdf reports pass through CN2FontPdfConverter.AutofixCNFont.
                    // The extension is compared in lower case, so ".PDF" also matches. The main
                    // file and each entry of TifFiles are replaced in place, so the plugin call
                    // below gets the converted TifFiles list.
                    if (report.Format.ToLower() == ".tif" || report.Format.ToLower() == ".pdf")
                    {
                        if (bytes != null)
                        {
                            bytes = CN2FontPdfConverter.AutofixCNFont(bytes);
                        }
                        if (report.TifFiles != null)
                        {
                            for (int i = 0; i < report.TifFiles.Count(); i++)
                            {
                                report.TifFiles[i] = CN2FontPdfConverter.AutofixCNFont(report.TifFiles[i]);
                            }
                        }
                    }
                

                    // Records the publish with the current session as the instance and the report
                    // bytes themselves as its data. For .tif and .pdf reports these are the
                    // converted bytes.
                    await _recordService.AddRecord(new RecordInfo
                    {
                        DocUID = examViewModel.UID,
                        Patient = examViewModel.Patient,
                        Opcode = "publish",
                        Instance = Telvevan.Core.UserInfo.SessionID,
                        Timestamp = DateTime.Now,
                        Data = bytes
                    });

                    _log.Info("报告已推送至fvrecord，序列化保存说明：保存报告的原始数据而不是cache path");

                    // Runs the plugin custom actions on a separate task, named "BatchPublish" or
                    // "Publish" by isBatchPublish. They receive the exam's UID, the exam, the
                    // report file and the TIF pages. Note that Report passes report.File, not the
                    // converted local bytes. A null result from the actions becomes an empty
                    // string.
                    var task = Task.Factory.StartNew(() =>
                    {
                        ExecuteOnUIThread(() =>
                        {
                            IsBusy = true;
                        });
                        var str = Telvevan.FibroViewLite.Plugin.PluginCenter.ExecuteCustomActions(isBatchPublish ? "BatchPublish" : "Publish",
                                                 new
                                                 {
                                                     Id = examViewModel.GetExam()?.ExamUID,
                                                     Exam = examViewModel.GetExam(),
                                                     Report = report.File,
                                                     TifDatas = report.TifFiles != null ? report.TifFiles : null,
                                                 });
                        if (str != null)
                        {
                            return str;
                        }
                        return string.Empty;
                    });

                    // Reading Result blocks this thread until the custom actions finish. The
                    // returned text u is appended to the localized publish message below.
                    string u = task.Result;
                    ExecuteOnUIThread(() =>
                    {
                        var str = Telvevan.FSConnect.Localization.Resources.Message_Publish_Report + Environment.NewLine + u;
                        // Non-TIF reports show the publish message plus u, with OpenReport
                        // attached as a callback that receives u. TIF reports show a fixed success
                        // message instead.
                        if (report?.Format.ToLower() != ".tif")
                        {
                            _messageService.ShowMessage(str, OpenReport, 2000, 80, u);
                        }
                        else
                        {
                            _log.Info("报告发布成功");
                            _messageService.ShowMessage("报告发布成功", 2000, 80);
                        }

                        // After a publish only recall is offered.
                        CanPublish = false;
                        CanRecall = true;

                        // Marks the report final on the view model, on its exam, and on the entry
                        // in Exams with the same UID. ResetObservableFields is then called on that
                        // list entry so bound views refresh.
                        if (examViewModel != null)
                        {
                            examViewModel.ReportStatus = ReportStatus.ReportFinal;
                            examViewModel.GetExam().ReportStatus = ReportStatus.ReportFinal;
                            RaisePropertyChanged("ReportStatus");
                            ExamViewModel? examViewModel2 = Exams.Find(e => e.UID == examViewModel.UID);
                            if (examViewModel2 != null)
                            {
                                examViewModel2.ReportStatus = ReportStatus.ReportFinal;
                                examViewModel2.ResetObservableFields();
                            }

                            RaisePropertyChanged("Exams");
                        }
                    }, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    _log.Info("输出报告失败");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while waiting for the custom actions, is
                // shown to the user as a timed message instead of being rethrown.
                ExecuteOnUIThread(() =>
                {
                    _messageService.ShowMessage(ex.Message ?? "", 2000, 80);
                });
            }
            finally
            {
                // Queued at the same ApplicationIdle priority as the success update above.
                ExecuteOnUIThread(() => { IsBusy = false; }, DispatcherPriority.ApplicationIdle);
            }
        }

        private async Task<bool> HaveReliabilityValue(ExamViewModel viewModel)
        {
            // Returns false when there is no view model, no status, or the status is NotFound.
            if (viewModel?.ReportStatus == null || viewModel.ReportStatus == ExamReportStatus.NotFound)
                return false;
            // Awaits the reliability-criteria, LSR and IQR dictionary items in turn before the
            // lookups below. The returned values are not kept.
            await _dictionaryItemManager.GetDictionaryItem(Telvevan.Core.DictionaryItemHelper.ReliabilityCriteria);
            await _dictionaryItemManager.GetDictionaryItem(Telvevan.Core.DictionaryItemHelper.LSRvalue);
            await _dictionaryItemManager.GetDictionaryItem(Telvevan.Core.DictionaryItemHelper.IQRvalue);
            // The exam is looked up by the view model's ExamId, and an unknown exam gives false.
            var e = this._examingManager.GetExam(viewModel.ExamId);
            if (e == null) return false;
            var dictItems = _dictionaryItemManager.GetDictionaryItemsByCategory(DictionaryItem.Keys.Indication_category);
            // Picks the first indication-category item whose key appears inside the exam's
            // Indication text. If no key appears, the result is false.
            var item = dictItems.FirstOrDefault(ai => e.Indication.Contains(ai.Key));
            if (item == null) return false;
            var lsr = e.Reliability.LSR;
            // Converts the LSR stored on the exam and the IQR from the view model through
            // GetUnitOfDictionaryItem, passing the current app mode's IsMPa flag. Only each
            // result's Value is used.
            var item1 = _dictionaryItemManager.GetUnitOfDictionaryItem(DictionaryItem.Keys.LSR, (decimal)lsr, _currentAppMode.IsMPa);
            var lsrValue = item1.Value;
            var iqr = viewModel.IQRvalue;
            var item2 = _dictionaryItemManager.GetUnitOfDictionaryItem(DictionaryItem.Keys.IQR, (decimal)iqr, _currentAppMode.IsMPa);
            var iqrValue = item2.Value;
            // The result is whatever IsReliabilityValueAsync decides for the exam, given the
            // converted LSR, the converted IQR and the matched indication item's value, all as
            // doubles.
            var bValid = await _examingManager.IsReliabilityValueAsync(e, (double)lsrValue, (double)iqrValue, (double)item.Value);
            return bValid;
        }
    }
}
