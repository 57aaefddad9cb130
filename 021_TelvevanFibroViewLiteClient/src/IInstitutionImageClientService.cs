/*
 * Declares async lookups of institution images by numeric id or string institution id, returned
 * either as an InstitutionImage or as a string, plus add and edit.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IInstitutionImageClientService
    {
        Task<string> GetImageStrById(int id);
        Task<string> GetImageStrByInstitutionId(string id);

        Task<InstitutionImage> GetByIdAsync(int id);
        Task<InstitutionImage> GetByInstitutionImageId(string id);
        Task<KeyValue<KeyValue<string, bool>,int>> Add(InstitutionImage institutionImage);
        Task<bool> Edit(InstitutionImage institutionImage);
    }

}
