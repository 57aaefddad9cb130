/*
 * Wraps each kind of change notification in an EventArgs subclass, one per payload type, so it can
 * travel through standard .NET event handlers.
 */
using System;
using Telvevan.Core.Data.PPEModel;

namespace Telvevan.Core.Data {
    /// <summary>
    /// 服务器事件参数
    /// </summary>
    public class ServerEventArgs:EventArgs {
        public ServerEventType EventType { get; }
        public ServerEventArgs(ServerEventType eventType) {
            this.EventType = eventType;
        }
    }

    /// <summary>
    /// 任务项事件参数
    /// </summary>
    public class WorklistEventArgs:EventArgs {
        public WorklistChange Change { get; private set; }
        public WorklistEventArgs(WorklistChange change) {
            this.Change = change;
        }
    }

    /// <summary>
    /// 检查事件参数
    /// </summary>
    public class ExamEventArgs : EventArgs {
        public ExamChange ExamChange { get; private set; }

        public ExamEventArgs(ExamChange examChange) {
            this.ExamChange = examChange;
        }
    }

    public class PPEEventArgs : EventArgs {
        /// <summary>
        /// Unlike the server, worklist and exam args, whose payload is fixed at construction, the
        /// PPE, message and patient args have public setters, so one handler can replace the
        /// payload that later handlers of the same event receive.
        /// </summary>
        public PPEChanged Changed { get; set; }

        public PPEEventArgs(PPEChanged changed) {
            this.Changed = changed;
        }
    }

    /// <summary>
    /// 消息事件参数
    /// </summary>
    public class MessageEventArgs : EventArgs {
        public SendMessages MessageMode { get; set; }

        public MessageEventArgs(SendMessages messageMode) {
            this.MessageMode = messageMode;
        }
    }

    /// <summary>
    /// 患者事件参数
    /// </summary>
    public class PatientEventArgs : EventArgs {
        /// <summary>
        /// 患者变动
        /// </summary>
        public PatientChange PatientChange { get; set; }

        public PatientEventArgs(PatientChange patientChange) {
            this.PatientChange = patientChange;
        }
    }
}
