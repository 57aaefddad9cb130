/*
 * Declares async reads and writes for an institution image record. Records are returned as a whole
 * InstitutionImage entity or as a string, and are looked up by integer id or by a string id.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using System.Data.Common;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IInstitutionImageService 
    {
        Task<string> GetImageStrById(int id);
        Task<string> GetImageStrByInstitutionId(string id);
        Task<InstitutionImage> GetByIdAsync(int id);
        Task<InstitutionImage> GetByInstitutionImageId(string id);
        Task<KeyValue<KeyValue<string, bool>, int>> Add(InstitutionImage institutionImage);
        Task<bool> Edit(InstitutionImage institutionImage);

    }

}
