/*
 * Declares async storage and lookup of PPEExam records: add reports a bool, remove and update
 * report an int, and reads go by exam uid, by PPE key or return all records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public interface IPPEExamService
    {
        Task<bool> AddAsync(PPEExam pPEExam);

        Task<int> RemoveAsync(PPEExam pPEExam);

        Task<int> UpdatePPEExamAsync(PPEExam model);

        Task<PPEExam> GetPPEExamByExamUidAsync(string uid);

        Task<IEnumerable<PPEExam>> GetPPEExamByPPEkeyAsync(string uid);

        Task<IEnumerable<PPEExam>> GetAllAsync();

        Task<IEnumerable<DataManagementview>> GetExamsByPPEKeyAsync(string examuid);

    }
}
