/*
 * Declares async storage for ReportTemplateModelV1 records. It offers a single add-or-update that
 * returns an int, a batch update, reading all, lookup by integer id or file name, and delete by
 * id.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IReportTemplateService
    {
        Task<int> AddOrUpdateSingle(ReportTemplateModelV1 reportTemplate);

        Task<bool> UpdateCollection(IEnumerable<ReportTemplateModelV1> collection);

        Task<IEnumerable<ReportTemplateModelV1>> GetAll();

        Task<ReportTemplateModelV1> GetById(int id);

        Task<ReportTemplateModelV1> GetByFileName(string filename);

        Task<bool> Delete(int id);
    }
}
