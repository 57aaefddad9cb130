/*
 * Declares asynchronous access to device properties: reads by id, by property name, by device and
 * property, or by matching value, plus add, update and delete, each mutation returning a bool.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IDevicePropertyProxy
    {
        Task<IEnumerable<DeviceProperty>> GetDeviceProperties();

        Task<DeviceProperty> GetById(int id);

        Task<bool> Update(DeviceProperty deviceProperty);

        Task<bool> Add(DeviceProperty deviceProperty);

        Task<IEnumerable<DeviceProperty>> GetByProperty(string propertyName);

        Task<DeviceProperty> GetByDeviceAndProperty(string device, string property);

        Task<IEnumerable<DeviceProperty>> GetValuesByDeviceAndProperty(string device, string property);

        Task<bool> DeleteByDeviceAndProperty(string devices, string property);


        /// <summary>
        /// Returns unnamed three-string tuples, so callers depend on element position.
        /// </summary>
        Task<IEnumerable<(string, string, string)>> GetIssToAndInstitutionIDByDeviceNumber(string devices);
        Task<IEnumerable<string>> GetDevicesByValue(string property, string value);
    }
}
