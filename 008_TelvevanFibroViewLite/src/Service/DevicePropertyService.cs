/*
 * Reads and writes device_property rows, each linking a device and a property to a value, through
 * the repository and connection of the injected IDbContext. Plain lookups use repository methods,
 * while updates, deletes and filtered queries run SQL through Dapper. Add alone uses a
 * transaction, and the device-and-property lookup is the only cached read, reused by IsExist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Data;
using Dapper.Contrib.Extensions;

namespace Telvevan.FibroViewLite.Service
{
    public class DevicePropertyService  : IDevicePropertyService
    {
        IDbContext dbContext;
        public DevicePropertyService(IDbContext dbContext)
        {
            this.dbContext = dbContext;

        }
        public async Task<DeviceProperty> GetById(int id)
        {
            return await dbContext.DevicePropertyRepo.FindByIdAsync(id);
        }

        public async Task<IEnumerable<DeviceProperty>> GetDeviceProperties()
        {
            return await dbContext.DevicePropertyRepo.FindAllAsync();
        }

        public async Task<bool> Update(DeviceProperty deviceProperty)
        {
            string sql = "update device_property set device=@Device,value=@Value where id=@Id";
            // Only device and value are written; property is left as it is, and the row is matched
            // by Id.
            var result = await dbContext.DevicePropertyRepo.Connection.ExecuteAsync(sql, new { deviceProperty.Device, deviceProperty.Value, deviceProperty.Id });
            // ExecuteAsync yields the affected row count, so zero matched rows still return true;
            // only a negative count returns false.
            if (result >= 0)
                return true;
            return false;
        }
       public async  Task<int> Add(DeviceProperty deviceProperty)
        {
            // Disposing the connection with the transaction closes it after the insert, whether it
            // commits or fails.
            using (IDbTransaction transation = dbContext.BeginTransaction())
            using (transation.Connection)
            {
                try
                {
                    // Dapper.Contrib's InsertAsync returns the generated key of the new row.
                    var r = await transation.Connection.InsertAsync(deviceProperty, transation);
                    transation.Commit();
                    return r;
                }
                catch (Exception e)
                {
                    transation.Rollback();
                    // Callers get a plain Exception carrying only the original message.
                    throw new Exception(e.Message);
                }
            }
        }

        public async Task<IEnumerable<DeviceProperty>> GetByProperty(string propertyName)
        {
            var sql = "select * from device_property where property = @Property";
            return await dbContext.DevicePropertyRepo.Connection.QueryAsync<DeviceProperty>(sql, new { Property = propertyName });
        }

        public async Task<DeviceProperty> GetByDeviceAndProperty(string device, string property)
        {
            // For device "D1" and property "Temp" the key is "GetByDeviceAndProperty/D1/Temp",
            // with an expiry two minutes from now; no match yields null via FirstOrDefault.
            return await FSCache.GetOrAdd(
                "GetByDeviceAndProperty/" + device + "/" + property,
                async () =>
                {
                    var sql = "select * from device_property where device=@Device and property=@Property";
                    return (await dbContext.DevicePropertyRepo.Connection.QueryAsync<DeviceProperty>(sql, new { Device = device, Property = property })).FirstOrDefault();
                },
                null,
                DateTime.Now.AddMinutes(2));
        }

        public async Task<DeviceProperty> IsExist(DeviceProperty deviceProperty)
        {
            return await GetByDeviceAndProperty(deviceProperty.Device, deviceProperty.Property);
        }

        public async Task<bool> DeleteByDeviceAndProperty(string devices, string property)
        {
            // "D1,D2" becomes ["D1","D2"], which Dapper expands into the IN list; parts are not
            // trimmed, so "D1, D2" looks for " D2".
            var arrDevices = devices.Split(',');
            var sql = "delete from device_property where device in @Devices and property=@Property";
            var result = await dbContext.DevicePropertyRepo.Connection.ExecuteAsync(sql, new { Devices = arrDevices, Property = property });
            // True only when at least one row was deleted.
            if (result > 0)
                return true;
            return false;
        }
    }
}
