using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Business.Service.UserCase.Interface
{
    /// <summary>
    /// Renders a worklist report from a template at the given DPI.
    /// </summary>
    public interface ICollectionReportService
    {
        /// <summary>
        /// The output format comes back through the out parameter, so callers must read it together
        /// with the bytes.
        /// </summary>
        byte[] GetReport(string worklistUid, string reportTemplate, double DPI, out string format,ReportPublishFormat reportPublishFormat);
    }

    /// <summary>
    /// Builds fat and stiffness score reports. The string key names the output type and the value
    /// holds the bytes.
    /// </summary>
    public interface IFSScoreReportService
    {
        /// <summary>
        /// Get score report from worklistUid
        /// </summary>
        /// <param name="worklistUid">example: Worklist uid</param>
        /// <param name="recordID">example: scorecalculationrecord. RecordID</param>
        /// <returns>value.key:is reportpdf type  value.byte[] reportpdf</returns> 
        Task<KeyValuePair<string,byte[]>> GetFSScoreReport(string worklistUid,string recordID, string reportTemplate, double DPI,ReportPublishFormat reportPublishFormat);
        /// <summary>
        /// Same inputs as GetFSScoreReport, but returns one byte array per rendered image.
        /// </summary>
        Task<KeyValuePair<string, System.Collections.Generic.List<byte[]>>> GetFSScoreReportImages(string worklistUid, string recordID, string reportTemplate, double DPI, ReportPublishFormat reportPublishFormat);
        Task<KeyValuePair<string, byte[]>> GetFSReport(string examUid, string reportTemplate, double DPI, ReportPublishFormat reportPublishFormat);
        /// <summary>
        /// Synchronous form keyed only by record id, with the format returned through out.
        /// </summary>
        byte[] GetScoreReport(string recordID, string reportTemplate, double DPI, out string format, ReportPublishFormat reportPublishFormat);
    }

    public interface IReportService
    {
        /// <summary>
        /// This method don't contain fill/stiffness score report
        /// </summary>
        /// <param name="userMessageData"></param>
        /// <returns>is paass the core of software</returns>
        Task<bool> PublishReport(ExtendMessageData<Core.Data.Report> userMessageData);

        /// <summary>
        /// Publishes a collection of fat and stiffness score reports, the kind PublishReport leaves
        /// out.
        /// </summary>
        Task<bool> PublishFSScoreReport(ExtendMessageData<ReportCollection> userMessageData);
    }
}
