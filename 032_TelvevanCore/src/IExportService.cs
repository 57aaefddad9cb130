/*
 * Declares registration of named report renderers, a lookup of the renderers that support a data
 * type, and an export call that can report integer progress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public interface IExportService
    {
        void RegisterRenderer(string name, IReportRenderer renderer, string displayName, string title, string template);

        IEnumerable<RendererModel> GetSupported(Type type);

        Task Export(object data, ExportOptions options, Action<int> progressChanged = null);
    }
}
