/*
 * Writes each message to a log4net logger, then raises NewLine with the message as text so
 * subscribers can mirror the log output.
 */
using System;
using Telvevan.Core;

namespace Telvevan.Core.Logging
{
    public class ESLogger : ILogger
    {
        private log4net.ILog _log;

        public event EventHandler<ESLoggerEventArgs> NewLine;

        public ESLogger(string loggerName)
        {
            _log = log4net.LogManager.GetLogger(loggerName);
        }

        /// <summary>
        /// Wraps a log4net logger supplied by the caller instead of looking one up by name.
        /// </summary>
        public ESLogger(log4net.ILog log)
        {
            _log = log;
        }

        public void Debug(object message)
        {
            _log.Debug(message);
            FireNewLine(message);
        }

        public void Error(object ex)
        {
            _log.Error(ex);
            FireNewLine(ex);
        }

        public void Error(object msg, Exception ex)
        {
            _log.Error(msg, ex);
            FireNewLine(msg);
            // A second event carries the exception's text, so subscribers receive two lines for
            // this call.
            FireNewLine(ex);
        }

        public void Info(object message)
        {
            _log.Info(message);
            FireNewLine(message);
        }

        public void Warning(object message)
        {
            _log.Warn(message);
            FireNewLine(message);
        }

        private void FireNewLine(object message)
        {
            // Formatting through "{0}" turns a null message into an empty string instead of
            // throwing.
            NewLine?.Invoke(this, new ESLoggerEventArgs(string.Format("{0}", message)));
        }
    }
}
