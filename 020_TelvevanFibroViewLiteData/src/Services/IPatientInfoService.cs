using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data.Services
{
    /// <summary>
    /// # 外部患者数据服务
    /// * 通过http读取外部服务器返回的患者数据
    /// </summary>
    public interface IPatientInfoService
    {
        /// <summary>
        /// 根据患者唯一ID，获取患者
        /// </summary>
        Task<Core.Data.Patient> GetPatient(string id);

        /// <summary>
        /// 获取所有患者
        /// </summary>
        IEnumerable<Core.Data.Patient> GetAllPatients(string institutionId);
    }
}
