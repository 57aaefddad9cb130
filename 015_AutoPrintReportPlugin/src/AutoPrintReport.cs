/*
 * Prints an exam report automatically when the host raises one of the exam events this plugin
 * subscribes to. OnExecute takes the exam from the plugin context and checks the global enable
 * flag and the per-event options. It then picks a report template URI by organ, exam type and
 * license mode, and passes it with the exam UID to PrintReport. PrintReport renders and prints on
 * a background task, then inspects the printer's queue to produce a one-entry result dictionary,
 * which OnExecute hands back through the callback.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Threading.Tasks;
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace AutoPrintReportPlugin
{
    using Telvevan.Core.Acl;
    using Telerik.Reporting;

    public class AutoPrintReport : IPlugin, IPluginMetaDataProvider
    {
        /// <summary>
        /// Each read returns a new instance. EventType is a bitwise OR of every event the plugin is
        /// registered for, and Acl names the permission attached to the plugin.
        /// </summary>
        public static PluginMetaData Meta
        {
            get
            {
                return new PluginMetaData
                {
                    ID = "AutoPrintReport",
                    Description = "auto print exam report on exam arrival",
                    Enabled = true,
                    EventType = PluginEventType.ExamListUploadNewExam
                        | PluginEventType.ExamListRefreshed
                        | PluginEventType.ExamDownloadedExam
                        | PluginEventType.ExamItemUpdated
                        | PluginEventType.ExamItemGotReport
                        | PluginEventType.ExamDownloadedExam,
                    Order = 200,
                    Acl = AclEnum.Exam_Print_Score,
                };
            }
        }

        /// <summary>
        /// Returns the static Meta so that instance-based discovery sees the same metadata as the
        /// static property.
        /// </summary>
        public PluginMetaData Get()
        {
            return Meta;
        }

        public async Task OnExecute(PluginContext context, Action<Object> callback)
        {
            context.Log.Info("Start execute AutoPrintReportOnArrival");
            // Starts empty, so the callback receives an empty dictionary when printing is disabled
            // or the event is not allowed.
            Dictionary<string, bool> result = new Dictionary<string, bool>();

            var container = context.Container;

            // Without an exam there is nothing to print, and in that branch the callback is never
            // invoked.
            if (context?.Exam != null)
            {
                var exam = context.Exam;

                var _config = container.Resolve<IConfiguration>();
                var _configService = container?.Resolve<IConfigurationService>();
                // The license mode is read before the enable check, but it is only consulted when
                // choosing the template for exams outside the spleen/meeting branch.
                LicenseModeEnum licenseModel = await _configService.Get<LicenseModeEnum>("Reporting.Standard.LicenseModel");

                var enabled = _config.GetValue<bool>("Plugin.AutoPrint.Enabled");
                context.Log.Debug($"AutoPrintReport plugin is configurated as Enabled={enabled}, EventType: {context.EventType}, ");
                // Printing needs both the global switch and at least one event condition accepted
                // by CanPrint.
                if (enabled && this.CanPrint(_config, context.EventType))
                {
                    context.Log.Debug($"AutoPrintReport, start to build exam report resource.");
                    var exam1 = context.Exam;
                    context.Log.Info($"打印报告：" + exam1.LastName + "-Comment:" + exam1.Comments);
                    string targetDevices = _config.GetValue<string>("TargetDevices");
                    UriReportSource uriReportSource;
                    // Spleen exams and Meeting exam types share the spleen template, falling back
                    // to the general ReportTemplate key when the spleen key yields null.
                    if (exam.Organ == Organ.Spleen || exam.ExamType == ExamType.Meeting)
                    {
                        context.Log.Info($"开始打印脾脏报告 - " + exam.LastName);
                        uriReportSource = new UriReportSource
                        {
                            Uri = _config.GetStringValue("ReportTemplateSpleen") ?? _config.GetStringValue("ReportTemplate"),
                        };
                    }
                    else
                    {
                        context.Log.Info($"开始打印肝脏报告 - " + exam.LastName);

                        var isNewIndicationValue = _config.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue");
                        var isEnabledIndicationReport = _config.GetValue<bool>("Plugin.IsEnableIndicationReport");
                        // Template precedence here: LowCorporatePrice licensing wins over
                        // everything, then the new-indication report when both indication flags
                        // are true, otherwise the general template. For example, a standard
                        // license with IsEnableNewIndicationValue true but
                        // IsEnableIndicationReport false ends on ReportTemplate.
                        if (licenseModel == LicenseModeEnum.LowCorporatePrice) // 公卫
                        {
                            uriReportSource = new UriReportSource
                            {
                                Uri = _config.GetStringValue("PublicWelfareReportTemplate"),
                            };
                        }
                        else if (isNewIndicationValue && isEnabledIndicationReport)
                        {
                            uriReportSource = new UriReportSource
                            {
                                Uri = _config.GetStringValue("NewIndicationReport"),
                            };
                        }
                        else
                        {
                            uriReportSource = new UriReportSource
                            {
                                Uri = _config.GetStringValue("ReportTemplate"),
                            };
                        }
                    }

                    // Added after the branch so every chosen template receives the ExamUid, which
                    // identifies the exam to report on.
                    uriReportSource.Parameters.Add(new Parameter("ExamUid", exam.ExamUID));
                    context.Log.Debug($"AutoPrintReport, report resource built, start to print the resource.");
                    result = await PrintReport(uriReportSource);
                    context.Log.Info($"AutoPrintReport,{result}.");
                }
                else
                {
                    context.Log.Info($"AutoPrintReport plugin is configurated as Disabled, skip AutoPrint.");
                }

                // Reached for both the printed and the skipped outcome, as long as an exam was
                // present.
                callback?.Invoke(result);
            }
            else
            {
                context.Log.Info($"AutoPrintReport, context.Exam is null, skip AutoPrint.");
            }
        }

        /// <summary>
        /// Evaluates independent checks and ORs them together: each event flag counts only when its
        /// matching option is true. The exception is ExamListUploadNewExam, which allows printing
        /// unconditionally. HasFlag means a combined event value passes if any accepted flag is
        /// set. Example: ExamItemUpdated alone with OptionsExamUpdated false returns false.
        /// </summary>
        private bool CanPrint(IConfiguration config, PluginEventType pluginEventType)
        {
            var optionsNewExam = config.GetValue<bool>("Plugin.AutoExport.OptionsNewExam");
            var optionsExamUpdated = config.GetValue<bool>("Plugin.AutoExport.OptionsExamUpdated");
            var optionsExamAssigned = config.GetValue<bool>("Plugin.AutoExport.OptionsExamAssigned");
            var optionsReportPublished = config.GetValue<bool>("Plugin.AutoExport.OptionsReportPublished");

            var canPrint = false;
            if (pluginEventType.HasFlag(PluginEventType.ExamDownloadedExam) && optionsNewExam)
            {
                canPrint = true;
            }

            if (pluginEventType.HasFlag(PluginEventType.ExamItemUpdated) && optionsExamUpdated)
            {
                canPrint = true;
            }

            if (pluginEventType.HasFlag(PluginEventType.ExamListRefreshed) && optionsExamAssigned)
            {
                canPrint = true;
            }

            if (pluginEventType.HasFlag(PluginEventType.ExamItemGotReport) && optionsReportPublished)
            {
                canPrint = true;
            }

            if (pluginEventType.HasFlag(PluginEventType.ExamListUploadNewExam))
            {
                canPrint = true;
            }

            return canPrint;
        }

        /// <summary>
        /// Task.Run moves the synchronous render-and-print work off the caller's thread. Any
        /// exception from rendering, printing or the queue check is caught inside, so the task
        /// completes with a false entry rather than faulting.
        /// </summary>
        private Task<Dictionary<string, bool>> PrintReport(ReportSource reportSource)
        {
            return Task.Run(() =>
            {
                // Always ends with exactly one entry: the key carries the outcome text (plus the
                // exception message on error), and the value carries the success flag.
                Dictionary<string, bool> printResult = new Dictionary<string, bool>();
                try
                {
                    // A fresh PrinterSettings targets the system default printer, and its
                    // PrinterName is the queue inspected afterwards.
                    PrinterSettings printerSettings = new PrinterSettings();
                    // StandardPrintController sends the job without showing a print-progress
                    // dialog.
                    ReportProcessor reportProcessor = new ReportProcessor
                    {
                        PrintController = new StandardPrintController(),
                    };
                    reportProcessor.PrintReport(reportSource, printerSettings);

                    // 检查打印任务状态
                    if (IsPrintJobSuccessful(printerSettings.PrinterName))
                    {
                        printResult.Add("打印成功", true);
                    }
                    else
                    {
                        printResult.Add("打印失败", false);
                    }
                }
                catch (Exception ex)
                {
                    printResult.Add($"打印错误: {ex.Message}", false);
                }

                return printResult;
            });
        }

        /// <summary>
        /// Refreshes the named queue and waits 300 ms. It returns true if any job in that queue
        /// reports Printing, Completed or Printed, while an empty queue or jobs in other states
        /// give false.
        /// </summary>
        private bool IsPrintJobSuccessful(string printerName)
        {
            System.Printing.PrintServer printServer = new System.Printing.PrintServer();
            var printQueue = printServer.GetPrintQueue(printerName);

            printQueue.Refresh();
            System.Threading.Thread.Sleep(300);

            foreach (var job in printQueue.GetPrintJobInfoCollection())
            {
                if ((job.JobStatus & System.Printing.PrintJobStatus.Printing) != 0 ||
                    (job.JobStatus & System.Printing.PrintJobStatus.Completed) != 0 ||
                    (job.JobStatus & System.Printing.PrintJobStatus.Printed) != 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
