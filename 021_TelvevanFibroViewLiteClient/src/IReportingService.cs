/*
 * Declares async statistics queries for exams, stiffness and Cap values, and loading and saving of
 * report indication info plus an indication image passed as base64.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public interface IReportingService
    {
        Task<IEnumerable<ExamStatistic>> GetExamStatistics();

        Task<IEnumerable<double>> GetStiffnessStatistics();

        Task<IEnumerable<double>> GetCapStatistics();

        Task<IEnumerable<ReportIndicationsInfo>> GetAllReportIndicationsInfo();

        Task<bool> SaveReportIndicationsInfo(IEnumerable<ReportIndicationsInfo> reportIndicationsInfos);

        Task<bool> SaveReportIndicationsImage(string imageBase64, string fullName, string imageName);
    }
}
