using Telvevan.Core;

namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// Exams kept by ExamUID, so that ExamDataService reads a known exam without the database.
    /// </summary>
    public interface IExamCache : ICache<Exam>
    {
    }
}
