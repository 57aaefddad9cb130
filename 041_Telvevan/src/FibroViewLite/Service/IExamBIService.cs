/*
 * Declares exam and patient checks for FibroViewLite. An Exam or a Patient is validated with a
 * bool and string result, and an institution id is found from a patient. Report statistics for an
 * exam come from GetReportStatistics and GetPassReportStatistics.
 */
using Telvevan.Business.Service.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Pagination;
using Telvevan.Data;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public interface IExamBIService
    {
        Task<KeyValue<bool, string>> CheckExam(Exam exam);
        Task<KeyValue<bool, string>> CheckPatient(Patient patient);
        Task<string> GetInstitutionIdWithExamByPatient(Patient patient);
        Task<IEnumerable<ReportStatisticsModel>> GetReportStatistics(Exam exam);
        Task<IEnumerable<ReportStatisticsModel>> GetPassReportStatistics(Exam exam);
    }
}
