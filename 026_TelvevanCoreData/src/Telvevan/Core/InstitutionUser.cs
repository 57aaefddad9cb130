using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core
{
    /// <summary>
    /// Row shape for the institution_user table, linking a user id to an institution id. CreateTime
    /// defaults to UtcNow when an instance is built.
    /// </summary>
    [Table("institution_user")]
    public class InstitutionUser
    {
        /// <summary>
        /// This is the DataAnnotations [Key], not Dapper.Contrib's. ConvertToSqlHelp would find ID
        /// only through its name-based "id" fallback.
        /// </summary>
        [Key]
        public int ID { get; set; }
        public string InstitutionId { get; set; }
        public int UserID { get; set; }

        public DateTime? UpdateTime { get; set; }
        public DateTime CreateTime { get; set; } = DateTime.UtcNow;
    }
}
