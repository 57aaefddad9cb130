/*
 * Plain result models: an overall success flag holding a list of per-table entries, each naming a
 * database and table with its own success flag and extra text.
 */
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Service
{
    public class MigratedataInfoModel
    {
        /// <summary>
        /// Both flags start true, so a result reads as a success unless code sets them false.
        /// </summary>
        public bool IsOk { get; set; } = true;
        public List<DataTableInfoModel> DataTableInfo { get; set; } = new List<DataTableInfoModel>();
    }
    public class DataTableInfoModel
    {
        public DataBaseEnum DataBase { get; set; }
        public string DataTableName { get; set; }
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsOk { get; set; } = true;
        /// <summary>
        /// 附加信息
        /// </summary>
        public string Info { get; set; }
    }
}
