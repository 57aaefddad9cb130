using System.Collections.Generic;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Reference values per report indication (configuration key "ReportInfos") and their chart
    /// images under content/resources/riImage.
    /// </summary>
    public interface IReportApiService
    {
        void Init();

        IEnumerable<ReportIndicationsInfo> GetAllReportIndicationsInfo();

        bool SaveReportIndicationsImage(string imageBase64, string fullName, string imageName);

        bool SaveReportIndicationsInfo(IEnumerable<ReportIndicationsInfo> reportIndicationsInfos);
    }
}
