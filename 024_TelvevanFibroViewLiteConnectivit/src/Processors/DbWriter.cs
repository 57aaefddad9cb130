/*
 * Runs a parameterised SQL task against the configured database for each outbound message that
 * carries data, and records on the message whether the write succeeded. One RunSqlTask is built in
 * the constructor and shared by every call to Process and RunOnce. Each run opens a channel log,
 * checks CanExecute, then sets the message data as SQL parameters and executes under a lock on
 * that shared task. It commits the log at the end. Messages with empty or null data skip SQL
 * entirely.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DB;
using System;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    /// <summary>
    /// DB处理器
    /// </summary>
    public class DbWriter : IOutBoundProcessor
    {
        private readonly RunSqlTask _task;

        public OutBoundMethod Type => OutBoundMethod.DbWriter;

        public DbConnectionSetting Setting { get; }

        public string Name => "OutBound.DbWriter";

        public DbWriter(DbConnectionSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            // The task is created once per writer, so every message processed by this instance
            // reuses the same task object and its parameter slot.
            _task = new RunSqlTask(setting);
        }

        public System.Threading.Tasks.Task Process(ChannelContext context, JobMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // A null message throws before any task exists; a null context only fails inside the
            // lambda, which faults the returned task instead.
            return System.Threading.Tasks.Task.Run(async () =>
            {
                context.NewChannelLog(message.ID, Name);
                context.Info(String.Format("start to process message#{0}", message.ID));
                //根据通道Job过程的输入参数，设置Task，进而生成sql语句
                var messageData = message.Data;
                // Starts as true, so empty data still reports success.
                bool success = true;
                if (messageData?.Count > 0)
                {
                    //设置执行脚本
                    //数据库 sql语句，
                    var rst = _task.CanExecute();
                    // The check result is logged before it is tested, so a failed precondition is
                    // still visible and leaves success false with no SQL run.
                    context.Log(rst);
                    success = rst.IsSuccess;
                    if (rst.IsSuccess)
                    {
                        ITaskResult result;
                        // Messages of one channel can be written at the same time (immediate
                        // mode), so the shared task's parameters are set and used under its lock.
                        lock (_task)
                        {
                            _task.SqlParameters = messageData;
                            result = _task.Execute();
                        }
                        // The task's Results are recorded under the "Error" key whether execution
                        // succeeded or failed.
                        message.IsExitKeyAdd("Error", (result as TaskResult).Results);
                        success = result.IsSuccess;
                        context.Log(result);
                    }
                }
                else
                {
                    context.Info(String.Format("message data size is zero, skip to execute sql"));
                }
                message.IsSuccess = success;
                // IsSuccess is assigned on every branch before the log is committed, including the
                // empty-data branch.
                await context.CommitLog();
            });
        }

        public System.Threading.Tasks.Task RunOnce(ChannelContext context, JobMessage message)
        {
            return Process(context, message);
        }

        public object GetSetting()
        {
            return Setting;
        }
    }
}
