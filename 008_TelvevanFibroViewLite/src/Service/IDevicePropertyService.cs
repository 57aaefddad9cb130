/*
 * Declares the device-property operations, so callers can depend on this contract instead of
 * DevicePropertyService.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Autofac;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Telvevan.FibroViewLite.Service
{
    public interface IDevicePropertyService
    {
        Task<IEnumerable<DeviceProperty>> GetDeviceProperties();

        Task<DeviceProperty> GetById(int id);

        Task<bool> Update(DeviceProperty deviceProperty);

       Task<int> Add(DeviceProperty deviceProperty);        

        Task<IEnumerable<DeviceProperty>> GetByProperty(string propertyName);

        /// <summary>
        /// Returns the matching row, or null, rather than a bool, found by device and property
        /// alone.
        /// </summary>
        Task<DeviceProperty> IsExist(DeviceProperty deviceProperty);

        Task<DeviceProperty> GetByDeviceAndProperty(string device, string property);

        /// <summary>
        /// devices is a comma-separated list of device names.
        /// </summary>
        Task<bool> DeleteByDeviceAndProperty(string devices, string property);
    }
}
