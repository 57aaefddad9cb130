/*
 * Maps the config_parameters table as key/value configuration rows. Each row has a key name, its
 * value as a string, and the time it was last updated.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// 系统配置参数表实体（存储键值对类型配置）
    /// </summary>
    [Table("config_parameters")] // 对应数据库表名
    public class ConfigParameters
    {
        /// <summary>
        /// The key name is the primary key; it is required and limited to 100 characters by
        /// validation.
        /// </summary>
        [Key]
        [Required, StringLength(100, ErrorMessage = "键名长度不能超过100个字符")]
        public string KeyName { get; set; }

        [Required]
        public string ConfigValue { get; set; }

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
