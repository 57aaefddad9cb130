/*
 * Read-only exam lookup, either one exam by exam id or the set of exams for a user id.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

using Telvevan.Core.Data;
using System.Runtime.CompilerServices;

namespace Telvevan.FibroViewLite.Data
{
    public interface IUserExamRepository
    {
        Task<Exam> GetExamById(string eid);

        Task<IEnumerable<Exam>> GetExamsByUser(string uid);
    }
}
