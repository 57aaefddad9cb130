/*
 * Keeps a text copy of every MLLP message received or sent for one host and port, each in its own
 * .hl7 file. The constructor builds and creates an "in" and an "out" folder under the configured
 * root, so later writes need no directory checks. MessageIn and MessageOut write the same layout:
 * a timestamp line, the Host and Port lines, one blank line and the raw message. They differ only
 * in the first line's wording and the target folder.
 */
using System;
using System.IO;
using System.Text;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    public class MLLPMessageFileWriter
    {
        // Root of the message copies: appSettings "Connectivity.ConnRoot", by default the Windows path.
        private static readonly string ConnDirectory = System.Configuration.ConfigurationManager.AppSettings["Connectivity.ConnRoot"] ?? @"C:\telvevan\velmetecconnect\server\conn";

        public string Host { get; }
        public int Port { get; }

        private string _inDirectory;
        private string _outDirectory;

        public MLLPMessageFileWriter(string host, int port)
        {
            Host = host;
            Port = port;
            InitDirectory();
        }

        private void InitDirectory()
        {
            var dir = Path.Combine(ConnDirectory, Host, Port.ToString());
            // Every character from Path.GetInvalidPathChars anywhere in the combined path, root
            // included, becomes "_": splitting on those characters and joining with "_" leaves one
            // underscore per removed character.
            dir = string.Join("_", dir.Split(Path.GetInvalidPathChars()));

            _inDirectory = Path.Combine(dir, "in");
            _outDirectory = Path.Combine(dir, "out");

            EnsureDirectory(_inDirectory);
            EnsureDirectory(_outDirectory);
        }

        public void MessageIn(string msg)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Message Arrived: {0}", DateTime.Now);
            AppendLineBreak(sb);

            AppendSettings(sb);
            AppendLineBreak(sb);

            AppendMessage(sb, msg);

            WriteToFile(sb.ToString(), _inDirectory);
        }

        public void MessageOut(string msg)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Message Sent: {0}", DateTime.Now);
            AppendLineBreak(sb);

            AppendSettings(sb);
            AppendLineBreak(sb);

            AppendMessage(sb, msg);

            WriteToFile(sb.ToString(), _outDirectory);
        }

        private void WriteToFile(string contents, string targetDir)
        {
            // The name is the local time down to ten-thousandths of a second, then an underscore
            // and a new GUID as 32 hex digits without hyphens, so two messages written in the same
            // tick still get distinct files.
            var fileName = string.Format("{0:yyyyMMdd_HHmmss_ffff}_{1:N}", DateTime.Now, Guid.NewGuid());

            File.WriteAllText(Path.Combine(targetDir, fileName + ".hl7"), contents);
        }

        private void AppendMessage(StringBuilder sb, string msg)
        {
            sb.Append(msg);
        }

        private void AppendSettings(StringBuilder sb)
        {
            sb.Append("Host: ").Append(Host).AppendLine();
            sb.Append("Port: ").Append(Port).AppendLine();
        }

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

        private static void EnsureDirectory(string dir)
        {
            // Directory.CreateDirectory also creates any missing parent folders, so the root and
            // host levels appear on first use.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
