using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public interface IReportTemplateManager
    {
        /// <summary>
        /// By default the template is not saved.
        /// </summary>
        void Add(ReportTemplateModel template, string reportConfig, bool save = false);

        IEnumerable<ReportTemplateModel> GetReportTemplates();

        void Remove(ReportTemplateModel template, string reportConfig);

        bool IsSynchronized { get; }

        event EventHandler Changed;

        /// <summary>
        /// By default no file sync is done. Callers can await the reload.
        /// </summary>
        Task Reload(bool isSyncFile = false);
    }
}
