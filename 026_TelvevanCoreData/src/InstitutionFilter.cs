/*
 * Holds paging values and optional name, institution ID and device serial criteria for querying
 * institutions; it has no logic or initializers.
 */
namespace Telvevan.Core.Data
{
    public class InstitutionFilter
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public string InstitutionName { get; set; }
        public string InstitutionId { get; set; }
        public string DeviceSerialNumber { get; set; }
    }
}
