/*
 * Client for reporting endpoints: report indications, render data, the indications image, and CAP,
 * exam and stiffness statistics. Each method builds a URL from the inherited Url, calls the lc
 * client, and returns the value when the response has no error. Otherwise it throws an Exception
 * carrying the response's error text, so callers must catch failures rather than test for null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// Derives from the non-generic DataServiceProxy and writes each endpoint path inline instead
    /// of using action fields.
    /// </summary>
    public class ReportingServiceProxy : DataServiceProxy, IReportingService
    {

        public ReportingServiceProxy(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
        {
        }

        public async Task<IEnumerable<ReportIndicationsInfo>> GetAllReportIndicationsInfo()
        {
            var url = $"{Url}/report/getrepotIndications";
            var res = await lc.Get<IEnumerable<ReportIndicationsInfo>>(url);

            if (!res.HasError)
                return res.Value;

            throw new Exception(res.Error);
        }

        public async Task<ReportRenderDataRespone> GetReportRenderData(ReportRenderDataRequest reportRenderDataRequest)
        {
            // A request without an examUid is rejected before any network call.
            if (string.IsNullOrEmpty(reportRenderDataRequest.examUid))
                throw new ArgumentNullException(nameof(reportRenderDataRequest));

            var url = $"{Url}/api/GetReportRenderData";
            var res = await lc.Post<ReportRenderDataRespone>(url, reportRenderDataRequest);

            if (!res.HasError)
                return res.Value;

            throw new Exception($"调用报告渲染数据接口失败: {res.Error}");
        }



        /// <summary>
        /// CAP and stiffness statistics arrive as plain lists of doubles, and exam statistics as
        /// ExamStatistic items. All three share the same GET-then-check pattern.
        /// </summary>
        public async Task<IEnumerable<double>> GetCapStatistics()
        {
            var url = $"{Url}//report/statistics/cap";
            var res = await lc.Get<IEnumerable<double>>(url);

            if (!res.HasError)
                return res.Value;

            throw new Exception(res.Error);
        }

        public async Task<IEnumerable<ExamStatistic>> GetExamStatistics()
        {
            var url = $"{Url}//report/statistics/exam";
            var res = await lc.Get<IEnumerable<ExamStatistic>>(url);

            if (!res.HasError)
                return res.Value;

            throw new Exception(res.Error);
        }

        public async Task<IEnumerable<double>> GetStiffnessStatistics()
        {
            var url = $"{Url}//report/statistics/stiffness";
            var res = await lc.Get<IEnumerable<double>>(url);

            if (!res.HasError)
                return res.Value;

            throw new Exception(res.Error);
        }

        public async Task<bool> SaveReportIndicationsImage(string imageBase64, string fullName , string imageName)
        {
            var url = $"{Url}//report/savereportindicationsimage";
            // The three strings travel as one dictionary body, so the server receives them under
            // the keys imageBase64, fullName and imageName.
            var res = await lc.Post<bool>(url, new Dictionary<string, string> { { "imageBase64", imageBase64 }, { "fullName", fullName }, { "imageName", imageName } });

            if (!res.HasError)
                return res.Value;

            throw new Exception(res.Error);
        }

        public async Task<bool> SaveReportIndicationsInfo(IEnumerable<ReportIndicationsInfo> reportIndicationsInfos)
        {
            var url = $"{Url}//report/savereportindications";
            // The whole collection goes in a single request, and the server's boolean is returned.
            var res = await lc.Post<bool>(url, reportIndicationsInfos);

            if (!res.HasError)
                return res.Value;

            throw new Exception(res.Error);
        }
    }
}
