/*
 * Holds the query inputs and the row shape for batch-process listings. BatchProcessFilter adds
 * paging and a predicate over BatchProcessDataView to the fields it inherits from ExamFilter.
 */
using System;
using System.Linq.Expressions;

namespace Telvevan.Core.Data
{
    public class BatchProcessFilter : ExamFilter
    {
        public int PageSize { get; set; }

        public int PageIndex { get; set; }

        /// <summary>
        /// The predicate is an expression tree rather than a compiled delegate, so a query provider
        /// can inspect it.
        /// </summary>
        public Expression<Func<BatchProcessDataView, bool>> Filter { get; set; }
    }


    public class BatchProcessDataView
    {
        public string RecordID { get; set; }
        public string ExamUid { get; set; }
        public string WorklistUid { get; set; }
        public string InstitutionId { get; set; }
        public string PatientId { set; get; }
        public string Device { get; set; }

        public ReportStatus ScoreReportStatus { get; set; }

        public DateTime? CreateTime { get; set; }

    }
}
