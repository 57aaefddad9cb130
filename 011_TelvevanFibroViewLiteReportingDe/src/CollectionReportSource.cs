/*
 * Builds a combined report for a worklist: the newest batch-process entry for the worklist id
 * supplies an exam id and a record id, whose exam and score reports are loaded and wrapped
 * together; any missing step yields null.
 */
namespace Telvevan.FibroViewLite.Reporting.Desktop
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.FibroViewLite.Reporting.Desktop.ReportModel;

    public class CollectionReportSource : BaseReport
    {
        public CollectionReportSource()
            : base()
        {
        }

        public ScoreReport ScoreReport { get; set; }

        public ExamReport ExamReport { get; set; }

        public CollectionReport GetSource(string worklistUid, string recordID)
        {
            // Blocks the caller until the async lookup completes, so both methods give the same
            // result.
            return this.GetReportModelAsync(worklistUid, recordID).GetAwaiter().GetResult();
        }

        public async Task<CollectionReport> GetReportModelAsync(string worklistUid, string recordID)
        {
            if (!string.IsNullOrEmpty(worklistUid))
            {
                var i = await this._batchProcessService.GetByWorklistID(worklistUid);
                // Requires a true Key and a non-null inner Value collection before any entry is
                // read.
                if (i != null && i.Key && i.Value.Value != null)
                {
                    // Of two entries, the one with the later CreateTime wins; an empty collection
                    // gives null, which the checks below reject.
                    var data = i.Value.Value.OrderByDescending(v => v.CreateTime).FirstOrDefault();
                    var _examDataSource = new ExamDataSource();
                    var _scoreDataSource = new ScoreDataSource();

                    if (!string.IsNullOrEmpty(data?.ExamUid))
                    {
                        if (!string.IsNullOrEmpty(data?.RecordID))
                        {
                            // The reports load only once both ids are non-empty, so no partial
                            // report is returned.
                            var examSource = await _examDataSource.GetReportModelAsync(data.ExamUid);
                            var scoreSource = await _scoreDataSource.GetScoreReportAsync(data.RecordID);

                            return new CollectionReport()
                            {
                                ExamReport = examSource,
                                ScoreReport = scoreSource
                            };
                        }
                    }
                }
            }

            return null;
        }
    }
}
