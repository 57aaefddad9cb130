/*
 * Declares the operations on PPE exam records that the exam controller calls: add, remove, update,
 * and lookups by exam UID, by PPE key and for all records.
 */
using Telvevan.Core.Data.PPEModel;
using Telvevan.FSConnect.DataManagement.Module;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.PPEManagement.Services
{
    public interface IPPEExamService
    {

        Task<bool> AddAsync(PPEExam pPEExam);

        Task<int> RemoveAsync(PPEExam pPEExam);

        Task<int> UpdatePPEExamAsync(PPEExam model);

        Task<PPEExam> GetPPEExamByExamUidAsync(string uid);

        Task<IEnumerable<PPEExam>> GetPPEExamByPPEkeyAsync(string uid);

        Task<IEnumerable<PPEExam>> GetAllAsync();

        /// <summary>
        /// Returns DataManagementview items rather than exams, and the controller passes a PPE key
        /// as the examuid argument.
        /// </summary>
        Task<IEnumerable<DataManagementview>> GetExamsByPPEKeyAsync(string examuid);
        

    }

}
