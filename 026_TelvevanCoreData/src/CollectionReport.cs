/*
 * Pairs an exam report with its score report for one result.
 */
namespace Telvevan.Core.Data
{
    public class CollectionReport
    {
        public ExamReport ExamReport { get; set; }
        public ScoreReport ScoreReport { get; set; }
    }
}
