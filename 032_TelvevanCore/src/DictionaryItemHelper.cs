using System;








namespace Telvevan.Core
{
    /// <summary>
    /// 字典表成员
    /// </summary>
    public class DictionaryItemHelper
    {
        /// <summary>
        /// 关联字典明细ID
        /// </summary>
        public string DictionaryID { get; set; }
        /// <summary>
        /// 显示值
        /// </summary>
        public string DisplayValue { get; set; }
        /// <summary>
        /// 外部标识
        /// </summary>
        public string ExternalID { get; set; }

        /// <summary>
        /// 键头
        /// </summary>
        public string ValueHeader { get; set; }
        /// <summary>
        /// 键值
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// 锁定时间
        /// </summary>
        public DateTimeOffset? Ts { get; set; }

        /// <summary>
        /// 主键
        /// </summary>
        public string Key
        {
            get
            {
                // The key is the concatenation of ValueHeader and Number. Either part may be null,
                // which acts as an empty string.
                return ValueHeader + Number;
            }
        }
    }
}
