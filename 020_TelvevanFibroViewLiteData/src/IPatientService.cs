/*
 * Patient contract layered on the generic data service. It adds int-keyed lookup and removal,
 * lookup by code, insert-or-update, and criteria queries that return either patients or ExamInfo
 * rows. Most members return Tasks, but GetAllNotAsync and GetNotAsync are synchronous.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Data
{
    public interface IPatientService : IDataService<Core.Data.Patient>
    {
        IEnumerable<Core.Data.Patient> GetAllNotAsync();

        /// <summary>
        /// Int-keyed lookup, alongside the string-keyed Get inherited from the generic service.
        /// </summary>
        Task<Core.Data.Patient> GetById(int id);

        /// <summary>
        /// #### 根据code获取患者
        /// </summary>
        Task<Core.Data.Patient> GetByCode(string code);

        /// <summary>
        /// #### 添加或修改患者
        /// * 如果存在患者ID,执行修改操作
        /// * 如果不存在患者ID，执行增加操作
        /// </summary>
        /// <returns>返回患者ID</returns>
        Task<int> InsertOrUpdate(Telvevan.Core.Data.Patient patient);

        Task<bool> RemoveById(int id);

        /// <summary>
        /// Synchronous lookup taking a string id, unlike the int-keyed GetById.
        /// </summary>
        Core.Data.Patient GetNotAsync(string id);

        /// <summary>
        /// #### 指定获取指定条件的患者
        /// </summary>
        Task<IEnumerable<Core.Data.Patient>> Get(ISqlCriteria criteria);

        /// <summary>
        /// 根据Patient, 获取ExamInfo
        /// </summary>
        Task<IEnumerable<ExamInfo>> GetExamReportsByPatient(ISqlCriteria criteria);
    }
}
