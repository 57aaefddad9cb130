/*
 * Extends the generic IDataService contract for MessageTemplate with a paged, filtered query, bulk
 * import of a sequence and deletion by string id, each returning a Task.
 */
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IMessageTemplateService : IDataService<MessageTemplate>
    {
        Task<PaginationResponse<MessageTemplate>> QueryMessageTemplatesWithPagination(int pageSize, int pageIndex, MessageTemplateFilter filter);

        Task<bool> Import(IEnumerable<MessageTemplate> templates);

        Task<bool> DeleteById(string id);
    }
}
