/*
 * Adapts a TextWriter so that each string passed to WriteLine(string) is sent to the injected
 * logger at Info level.
 */
using Telvevan.Core;
using System.Text;

namespace Telvevan.FibroViewLite.Client
{
    class ESLoggerTextWriter : System.IO.TextWriter
    {
        ILogger _log;

        public ESLoggerTextWriter(ILogger log)
        {
            _log = log;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void WriteLine(string value)
        {
            _log.Info(value);
        }
    }
}
