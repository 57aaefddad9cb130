/*
 * Keeps a text copy of each IBM MQ message that passes through a task: incoming ones under an 'in'
 * folder and outgoing ones under 'out', below a root built from the configured host and queue
 * name. Each copy begins with a timestamped line, followed by the connection settings, the headers
 * for outgoing messages, and the body. It is written to one file per message id, and both folders
 * are created when the writer is constructed.
 */
using Telvevan.FibroViewLite.Connectivity.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace Telvevan.FibroViewLite.Connectivity.Tasks.MQ
{
    internal class MQMessageFileWriter
    {
        // Root of the message copies: appSettings "Connectivity.ConnRoot", by default the Windows path.
        private static readonly string Conn = System.Configuration.ConfigurationManager.AppSettings["Connectivity.ConnRoot"] ?? @"C:\telvevan\velmetecconnect\server\conn";
        private readonly IbmMqConnectionSetting _setting;
        /// <summary>
        /// Both are set once by InitDirectory during construction.
        /// </summary>
        private string _inDir, _outDir;
        public MQMessageFileWriter(IbmMqConnectionSetting setting)
        {
            _setting = setting ?? throw new ArgumentNullException(nameof(setting));
            InitDirectory(setting);
        }
        private void InitDirectory(IbmMqConnectionSetting setting)
        {
            string rootPath = Path.Combine(Conn, setting.Host, setting.QueueName);
            // Splitting on invalid path characters and joining with '_' replaces each such
            // character with an underscore.
            rootPath = string.Join("_", rootPath.Split(Path.GetInvalidPathChars()));
            // For example, host 'h1' and queue 'Q1' give h1\Q1\in and h1\Q1\out under the root.
            this._inDir = Path.Combine(rootPath, "in");
            this._outDir = Path.Combine(rootPath, "out");
            EnsureDirectory(_inDir);
            EnsureDirectory(_outDir);
        }

        public void MessageIn(string msgId, string msg)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Message#{0} Arrived: {1}", msgId, DateTime.Now);
            AppendLineBreak(sb);
            AppendSettings(sb, _setting);
            AppendLineBreak(sb);
            AppendMessage(sb, msg);
            WriteToFile(msgId, sb.ToString(), this._inDir);
        }

        public void MessageOut(string msgId, string msg, IDictionary<string, string> headers)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Message#{0} Sent: {1}", msgId, DateTime.Now);
            AppendLineBreak(sb);
            AppendSettings(sb, _setting);
            AppendLineBreak(sb);
            AppendHeaders(sb, headers);
            AppendLineBreak(sb);
            AppendMessage(sb, msg);
            WriteToFile(msgId, sb.ToString(), this._outDir);
        }

        private void WriteToFile(string msgId, string contents, string targetDir)
        {
            // A null or empty id, as after a failed send, becomes an err_ name built from the
            // current time down to ten-thousandths of a second.
            if (string.IsNullOrEmpty(msgId))
                msgId = $"err_{DateTime.Now:yyyyMMdd_HHmmss_ffff}";
            // File.WriteAllText overwrites, so a repeated message id replaces the earlier copy.
            File.WriteAllText(Path.Combine(targetDir, $"{msgId}.fscmsg"), contents);
        }

        private void AppendMessage(StringBuilder sb, string msg)
        {
            sb.Append(msg);
        }

        /// <summary>
        /// Writes the connection details one per line. The password is not among them, and the
        /// handler is shown by its DisplayName, or blank when there is none.
        /// </summary>
        private void AppendSettings(StringBuilder sb, IbmMqConnectionSetting setting)
        {
            sb.Append("Host: ").Append(setting.Host).AppendLine();
            sb.Append("Port: ").Append(setting.Port).AppendLine();
            sb.Append("CCSID: ").Append(setting.CCSID).AppendLine();
            sb.Append("Channel: ").Append(setting.Channel).AppendLine();
            sb.Append("QueueManager: ").Append(setting.QueueManager).AppendLine();
            sb.Append("QueueName: ").Append(setting.QueueName).AppendLine();
            sb.Append("User: ").Append(setting.User).AppendLine();
            sb.Append("OpenOptions: ").Append(setting.OpenOptions).AppendLine();
            sb.Append("MessageHandler: ").Append(setting.MessageHandler?.DisplayName).AppendLine();
            sb.Append("Interval: ").Append(setting.Interval).AppendLine();
        }

        /// <summary>
        /// With no text it writes only a line break, which separates the header line, the settings,
        /// the headers and the body.
        /// </summary>
        private void AppendLineBreak(StringBuilder sb, string line = null)
        {
            if (string.IsNullOrEmpty(line))
            {
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine(line);
            }
        }
        private void AppendHeaders(StringBuilder sb, IDictionary<string, string> headers)
        {
            if (headers != null && headers.Count > 0)
            {
                foreach (var kv in headers)
                {
                    sb.Append(kv.Key).Append(": ").Append(kv.Value).AppendLine();
                }
            }
        }
        private static void EnsureDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
