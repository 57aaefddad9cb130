/*
 * Declares async management of ReportTemplateModelV1 templates and a named JSON configuration,
 * plus file upload and download that take an API token.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IReportTemplateApiClient
    {
        /// <summary>
        /// Returns a string rather than a bool, as do UpdateAsync, DeleteAsync and UploadFile.
        /// </summary>
        Task<string> AddOrUpdateAsync(ReportTemplateModelV1 template);

        Task<string> UpdateAsync(IEnumerable<ReportTemplateModelV1> collection);

        Task<string> DeleteAsync(int id);

        Task<IEnumerable<ReportTemplateModelV1>> GetAllAsync();

        Task<string> GetConfigJsonAsync(string configName);

        Task<string> UpdateConfigJsonAsync(string json);

        Task<string> UploadFile(int id, string path,string apiToken);
        Task<bool> DownloadFile(string file, string destPath, string apiToken);
    }
}
