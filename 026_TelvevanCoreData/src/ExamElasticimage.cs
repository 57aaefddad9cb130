/*
 * Stores one elastic image text value per exam in "exam_elasticimage", keyed by ExamId. Clone
 * returns a new instance with all three properties copied.
 */
using ExplicitKeyAttribute = Dapper.Contrib.Extensions.ExplicitKeyAttribute;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    [Table("exam_elasticimage")]
    public class ExamElasticimage : ICloneable
    {
        /// <summary>
        /// With ExplicitKey, Dapper.Contrib inserts the ExamId given by the caller and does not
        /// expect a generated key.
        /// </summary>
        [ExplicitKey]

        [Key]
        public string ExamId { get; set; }

        public string ElasticImage { get; set; }

        public DateTime? Timestamp { get; set; }

        public object Clone()
        {
            return new ExamElasticimage()
            {
                ExamId = this.ExamId,
                ElasticImage = this.ElasticImage,
                Timestamp = this.Timestamp
            };
        }
    }
}
