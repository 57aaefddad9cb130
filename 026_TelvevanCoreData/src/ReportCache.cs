/*
 * Maps one cached report to the report_cache table, keeping its exam UID, status and type as
 * strings along with content text and an optional creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Dapper.Contrib.Extensions;

namespace Telvevan.Core.Data
{
    [System.ComponentModel.DataAnnotations.Schema.Table("report_cache")]
    public class ReportCache
    {
        /// <summary>
        /// ExplicitKey tells Dapper.Contrib that the caller supplies Id on insert instead of the
        /// database generating it.
        /// </summary>
        [ExplicitKey]
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }

        public string ExamUid { get; set; }

        public string ReportStatus { get; set; }
        public DateTime? CreationTime { get; set; }

        public string ContentStr { get; set; }

        public string ReportType { get; set; }
    }
}
