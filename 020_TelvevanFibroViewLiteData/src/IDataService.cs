using System.Collections.Generic;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// #### 通用数据服务
    /// </summary>
    public interface IDataService<T>
    {
        /// <summary>
        /// #### 添加
        /// </summary>
        Task<T> Add(T exam);

        /// <summary>
        /// #### 添加
        /// </summary>
        Task<IEnumerable<T>> Add(IEnumerable<T> exams);

        /// <summary>
        /// #### 获取所有
        /// </summary>
        Task<IEnumerable<T>> GetAll();

        /// <summary>
        /// #### 获取指定ID的记录
        /// </summary>
        Task<T> Get(string key);

        /// <summary>
        /// ####更新
        /// </summary>
        Task<bool> Update(T exam);

        /// <summary>
        /// #### 删除
        /// </summary>
        Task<bool> Remove(string key);
    }
}
