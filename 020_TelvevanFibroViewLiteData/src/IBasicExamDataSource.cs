using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// Exam id, stiffness and CAP of the exams analysed by AnalyticsService.
    /// </summary>
    public interface IBasicExamDataSource : IDataSource<ExamBasic>
    {
        Task<IEnumerable<ExamBasic>> Get(DateTime from, DateTime to);
    }
}
