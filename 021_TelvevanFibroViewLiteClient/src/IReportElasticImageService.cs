/*
 * Declares async retrieval of elastic images for a fibx file using an API token, and saving or
 * reading a report's image string per exam uid.
 */
namespace Telvevan.FibroViewLite.Client
{
    using Telvevan.Core.Data;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IReportElasticImageService
    {
        Task<IEnumerable<ElasticImage>> GetElasticImagesAsync(string fibxFileName, string apiToken);


        Task<bool> SetReportElasticImageAsync(string examUid, string elasticImage);

        Task<string> GetReportElasticImageAsync(string examUid);

    }
}
