/*
 * Asynchronous read, update and delete operations on ConfigParameters records, each addressed by a
 * string parameter key; update and delete report their outcome as a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;
namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IConfigParameterService
    {

        Task<IEnumerable<ConfigParameters>> GetAllConfigParameters();
        Task<ConfigParameters> GetConfigParameterByKey(string paramKey);
        Task<bool> UpdateConfigParameter(ConfigParameters configParameter);
        Task<bool> DeleteConfigParameter(string paramKey);
    }
}
