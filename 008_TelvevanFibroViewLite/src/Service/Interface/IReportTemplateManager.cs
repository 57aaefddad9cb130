using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service.Interface
{
    /// <summary>
    /// The server's report templates: the bundled .trdp files and table report_template, and the
    /// template settings kept in config_parameters.
    /// </summary>
    public interface IReportTemplateManager
    {
        void Init();

        Task<int> UpdateReportTemplateConfig(string configValue);

        Task<IEnumerable<ReportTemplateModelV1>> GetAllAsync();

        Task<int> AddOrUpdateAsync(ReportTemplateModelV1 reportTemplate);

        Task<bool> DeleteAsync(int id);

        Task<bool> UpdateAsync(IEnumerable<ReportTemplateModelV1> list);

        Task<string> GetConfigParams(string configName);
    }
}
