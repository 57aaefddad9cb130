/*
 * Bundles what a renderer works with: output stream, data, configuration and an optional progress
 * callback, plus a settable Error property.
 */
using System;
using System.IO;

namespace Telvevan.Core
{
    public class RendererContext
    {
        private Action<int> _progressChanged;

        public Exception Error { get; set; }


        public IConfiguration Configuration { get; private set; }

        public Stream Output { get; private set; }

        public object Data { get; private set; }

        public RendererContext(Stream output, object data, IConfiguration configuration, Action<int> progressChanged = null) {
            Output = output;
            Data = data;
            Configuration = configuration;
            _progressChanged = progressChanged;
        }

        public void ReportProgress(int percentage) {
            // Does nothing when no callback was given.
            _progressChanged?.Invoke(percentage);
        }
    }
}
