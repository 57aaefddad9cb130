/*
 * Pairs a worklist Uid with its number of exams.
 */
namespace Telvevan.FibroViewLite.DS.Services
{
    public class WorklistWithExamCount
    {
        public string Uid { get; set; }

        public int ExamCount { get; set; }
    }
}
