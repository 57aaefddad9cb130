using System;

namespace Telvevan.Core
{
    /// <summary>
    /// All messages are typed object, so callers can pass any value to be logged.
    /// </summary>
    public interface ILogger
    {
        void Error(object msg);

        void Error(object msg, Exception ex);

        void Info(object message);

        void Warning(object message);

        void Debug(object message);

        /// <summary>
        /// event that fires after LogLevel.Info, LogLevel.Debug or LogLevel.Error 
        /// messages have been processed. Used to configure external targets, e.g.
        /// log console output to RichTextBox control.
        /// </summary>
        event EventHandler<ESLoggerEventArgs> NewLine;
    }
}
