namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// #### ID生成器接口
    /// * 生成用于数据库中保存数据的id
    /// </summary>
    public interface IIdGenerator
    {
        /// <summary>
        /// Returns an ID for saving a new record.
        /// </summary>
        long Get();
    }
}
