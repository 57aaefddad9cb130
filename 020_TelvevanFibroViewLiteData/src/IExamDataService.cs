/*
 * Exam service that adds lookups by user id and by exam id, SaveToUser taking a user id and an
 * exam id, and AddOrUpdate, on top of the generic CRUD contract.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data
{
    public interface IExamDataService : IDataService<Exam>
    {
        Task<IEnumerable<Exam>> GetByUser(string uid);

        Task<Exam> GetById(string examid);

        Task<int> SaveToUser(string uid, string examid);

        Task<Exam> AddOrUpdate(Exam exam);
    }
}
