/*
 * Reads and writes rows of the device_property table, each holding a device, a property and a
 * value. Simple lookups go through the DevicePropertyRepo repository, and the rest are raw Dapper
 * SQL on its connection. Only Add opens a transaction and commits it, while the other writes run
 * directly on the repository connection. Several methods take devices as a comma-separated string,
 * split it for an in clause or a per-device loop, and GetIssToAndInstitutionIDByDeviceNumber
 * follows each device's BindInstitutionID value into the institutions table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.Business.Service
{
    public class DevicePropertyService : IDevicePropertyService
    {
        private readonly IDbContext dbContext;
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
            return await this.dbContext.DevicePropertyRepo.FindAllAsync();
        }

        public async Task<bool> Update(DeviceProperty deviceProperty)
        {
            string sql = "update device_property set device=@Device,value=@Value where id=@Id";

            var result = await dbContext.DevicePropertyRepo.Connection.ExecuteAsync(sql, new { deviceProperty.Device, deviceProperty.Value, deviceProperty.Id });
            // ExecuteAsync returns the number of affected rows, which is never negative, so this
            // returns true even when no row has the given Id.
            if (result >= 0)
            {
                return true;
            }
            return false;
        }

        public async Task<int> Add(DeviceProperty deviceProperty)
        {
            using (var transaction = dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                try
                {
                    // Dapper.Contrib's InsertAsync returns the new row's identity as an int, and
                    // that is what Add returns.
                    var result = await transaction.Connection.InsertAsync<DeviceProperty>(deviceProperty, transaction);
                    transaction.Commit();
                    return result;
                }
                catch (Exception e)
                {
                    // After the rollback the error is rethrown as a plain Exception carrying only
                    // the message, so the original type and stack trace do not reach the caller.
                    transaction.Rollback();
                    throw new Exception(e.Message);
                }
            }
        }

        public async Task<IEnumerable<DeviceProperty>> GetByProperty(string propertyName)
        {
            string sql = "select * from device_property where property = @propertyName";
            return await dbContext.DevicePropertyRepo.Connection.QueryAsync<DeviceProperty>(sql, new { propertyName });
        }

        public async Task<DeviceProperty> GetByDeviceAndProperty(string device,string property)
        {
            string sql = "select * from device_property where device=@device and property=@property";
            // This runs the same query as GetValuesByDeviceAndProperty but keeps only the first
            // matching row, or null when none match.
            return (await dbContext.DevicePropertyRepo.Connection.QueryAsync<DeviceProperty>(sql, new { device, property })).FirstOrDefault();
        }

        public async Task<IEnumerable<DeviceProperty>> GetValuesByDeviceAndProperty(string device, string property)
        {
            string sql = "select * from device_property where device=@device and property=@property";
            return await dbContext.DevicePropertyRepo.Connection.QueryAsync<DeviceProperty>(sql, new { device, property });
        }

        public async Task<DeviceProperty> IsExist(DeviceProperty deviceProperty)
        {
            return await this.GetByDeviceAndProperty(deviceProperty.Device,deviceProperty.Property);
        }

        public async Task<bool> DeleteByDeviceAndProperty(string devices,string property)
        {
            // Entries are not trimmed, so devices must be listed without spaces: "A, B" would look
            // for " B". A null string throws here.
            var devicesArray = devices.Split(',');
            string sql = "delete from device_property where device in @devicesArray and property=@property";
            var result=await dbContext.DevicePropertyRepo.Connection.ExecuteAsync(sql, new { devicesArray, property });
            if (result> 0)
            {
                return true;
            }
            return false;
        }

        public async Task<IEnumerable<(string, string, string)>> GetIssToAndInstitutionIDByDeviceNumber(string devices)
        {
            if (string.IsNullOrEmpty(devices))
            {
                return null;
            }
            List<(string IssueTo, string InstitutionId,string Device)> values = new List<(string IssueTo, string InstitutionId, string Device)>();
            var devicesArray = devices.Split(',');
            // One query runs per device. Rows are appended in the order the devices are listed,
            // and a device with no active bound institution adds nothing.
            foreach (var item in devicesArray)
            {
                string sql= $"SELECT i.IssueTo, i.InstitutionId,p.device " +
                                $"FROM institutions i " +
                                $"JOIN device_property p ON i.InstitutionId = p.value " +
                                $"WHERE p.device  = @item " +
                                $"AND p.property = 'BindInstitutionID' " +
                                $"AND i.IsActive = 1";
                // Dapper fills the value tuple by column position, so the select order IssueTo,
                // InstitutionId, device must match the tuple order.
                var result = await dbContext.DevicePropertyRepo.Connection.QueryAsync<(string IssueTo, string InstitutionId, string Device)>(sql, new { item });
                values.AddRange(result);
            }

            return values;
        }

        public async Task<IEnumerable<string>> GetDevicesByValues(string propertyName, string values)
        {
            try
            {
                // propertyName is only checked for being empty, and neither query filters on it.
                if (string.IsNullOrEmpty(propertyName) || string.IsNullOrEmpty(values))
                {
                    return null;
                }
                string sql = null;
                // A comma after the first character selects the list query, so "7,9" matches value
                // 7 or 9. A string starting with a comma, such as ",7", falls through to the
                // single-value branch.
                if (values.IndexOf(',') > 0)
                {
                    var valueArray = values.Split(',');
                    sql = "select device from device_property dp where dp.value  in @valueArray";
                    return await dbContext.DevicePropertyRepo.Connection.QueryAsync<string>(sql, new { valueArray });
                }
                else if (values.Length > 1 && values.Length < 10)
                {

                    // A single value is matched only when it is 2 to 9 characters long. "5" or a
                    // 10-character value skips both branches and returns null.
                    sql = "select device from device_property dp where dp.value =@values";
                    return await dbContext.DevicePropertyRepo.Connection.QueryAsync<string>(sql, new { values });
                }
            }
            catch (Exception)
            {
                throw;
            }
           
            return null;
        }
    }
}
