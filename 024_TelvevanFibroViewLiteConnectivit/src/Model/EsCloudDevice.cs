/*
 * Identifies a device by id and serial number, together with its DeviceType.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class EsCloudDevice
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public DeviceType DeviceType { get; set; }
    }
}
