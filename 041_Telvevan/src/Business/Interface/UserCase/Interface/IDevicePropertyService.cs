/*
 * Asynchronous contract for DeviceProperty records: lookup by integer id, by property name, or by
 * a device and property pair, plus add, update, an existence check and deletion by device and
 * property. Add returns an int, and the lookups return null or collections as their Task types
 * declare.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IDevicePropertyService
    {
        Task<IEnumerable<DeviceProperty>> GetDeviceProperties();
        Task<DeviceProperty> GetById(int id);
        Task<bool> Update(DeviceProperty deviceProperty);
        Task<int> Add(DeviceProperty deviceProperty);
        Task<IEnumerable<DeviceProperty>> GetByProperty(string propertyName);
        Task<IEnumerable<string>> GetDevicesByValues(string propertyName, string values);
        Task<DeviceProperty> IsExist(DeviceProperty deviceProperty);
        Task<DeviceProperty> GetByDeviceAndProperty(string device,string property);
        Task<IEnumerable<DeviceProperty>> GetValuesByDeviceAndProperty(string device, string property);
        Task<bool> DeleteByDeviceAndProperty(string devices, string property);
        /// <summary>
        /// Returns unnamed three-string tuples for the given devices string; the meaning and order
        /// of the three elements are set by the implementation.
        /// </summary>
        Task<IEnumerable<(string,string,string) >> GetIssToAndInstitutionIDByDeviceNumber(string devices);


    }
}
