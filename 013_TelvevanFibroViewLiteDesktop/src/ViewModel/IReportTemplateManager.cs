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

        /// <summary>
        /// The server's report templates by id: Name is the template file name without extension,
        /// Usage the report mode.
        /// </summary>
        Task<IDictionary<int, ServerReportTemplate>> GetAll();
    }

    /// <summary>
    /// A report template held by the server (/api/ReportTemplate/GetAll).
    /// </summary>
    public class ServerReportTemplate
    {
        public string Name { get; set; }

        public int Usage { get; set; }

        public ReportTemplateModelV1 Template { get; set; }
    }
}
