/*
 * Contract for analytics queries driven by an AnalyticsRequest. Exam counts come back as an array
 * of data-point series, while the stiffness and Cap distributions each return a single series.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Data
{
    public interface IAnalyticsService
    {
        Task<IEnumerable<DataPoint>[]> GetExamCounts(AnalyticsRequest request);
        Task<IEnumerable<DataPoint>> GetStiffnessDistributions(AnalyticsRequest request);
        Task<IEnumerable<DataPoint>> GetCapDistributions(AnalyticsRequest request);
    }
}
