/*
 * Publishes a DICOM report for each outbound job message through one DicomTask, which is built
 * from the setting, configuration and workspace. Process rejects a null message and then awaits
 * the shared ProcessInternal path, while RunOnce returns that path's task directly.
 * ProcessInternal runs on the thread pool. It checks that the task can execute, reads the exam and
 * an optional worklist from the message, sends the report with the message data, logs each result
 * and records the outcome on the message.
 */
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DICOM;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    public class DicomReportPublisher : IOutBoundProcessor
    {
        /// <summary>
        /// Created in the constructor and shared by every message this publisher handles.
        /// </summary>
        private readonly DicomTask _task;
        public string Name => "OutBound.DicomReportPublisher";

        public OutBoundMethod Type => OutBoundMethod.DicomReport;

        public DicomSetting Setting { get; }

        public DicomReportPublisher(DicomSetting setting, IConfiguration config, IServerWorkspace workspace)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _task = new DicomTask(setting,config, workspace); ;

        }
        /// <inheritdoc />
        public async Task Process(ChannelContext context, JobMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            await ProcessInternal(context, message);
        }

        /// <summary>
        /// Unlike Process, this does not check message for null.
        /// </summary>
        public Task RunOnce(ChannelContext context, JobMessage message)
        {
            return ProcessInternal(context, message);
        }
        private Task ProcessInternal(ChannelContext context, JobMessage message)
        {
            return Task.Run(() =>
            {

                try
                {
                    context.Info($"{Name}: start to process message#{message.ID}");

                    var data = message.Data;
                    var succeeded = true;
                    if (data != null)
                    {
                        // The CanExecute result is logged and decides success; when it fails, no
                        // exam lookup or send is attempted.
                        var taskCanRun = _task.CanExecute();
                        context.Log(taskCanRun);
                        succeeded = taskCanRun.IsSuccess;
                        if (taskCanRun.IsSuccess)
                        {


                            if (message.TryGetExam(out var exam))
                            {
                                // The lookup result is ignored, so whatever TryGetWorklist leaves
                                // in worklist is passed to SendReport as is.
                                message.TryGetWorklist(out var worklist);

                                // If Data is not an IDictionary<string,object>, the cast throws
                                // InvalidCastException, which lands in the catch below and marks
                                // the message failed.
                                var rs = _task.SendReport((IDictionary<string,object>)data, exam, worklist);

                                context.Log(rs);
                                succeeded = rs.IsSuccess;
                            }

                        }

                    }
                    else
                    {
                        context.Info("message data size is null, skip to execute");
                    }

                    // The message is marked successful and processed even when data was null or
                    // no exam was found; an exception, a failed CanExecute or a failed report send
                    // sets IsSuccess to false.
                    message.IsSuccess = succeeded;
                    // On failure Status is left unchanged and only IsSuccess records the outcome.
                    if (succeeded)
                    {
                        message.Status = JobStatus.Processed;
                    }
                }
                catch (Exception e)
                {
                    context.Error($"{Name}, error occours when processing message#{message.ID}", e);
                    message.IsSuccess = false;
                }
            });
        }

        public object GetSetting()
        {
            return Setting;
        }
    }

}
