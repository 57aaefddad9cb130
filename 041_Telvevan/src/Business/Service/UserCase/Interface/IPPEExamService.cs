/*
 * Declares async storage for PPEExam records. It adds, removes and updates records, looks them up
 * by exam uid or PPE key, lists them all, and returns DataManagementview rows for a given uid.
 */
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using Telvevan.Core.Data.PPEModel;
using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.Business.Service.UserCase.Interface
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
