/*
 * Calls device endpoints of a web service and keeps the full and activated device lists in a
 * cache. GetAll and GetActivated read the cache first and call the server only when the cached
 * list is missing or empty, then store the response for a random 10 to 19 minutes. Update posts a
 * device and then removes both cached lists, so the next read calls the server again. A response
 * with an error is thrown as an exception.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public  class DeviceServiceProxy : DataServiceProxy, IDeviceService
    {
        public DeviceServiceProxy(Telvevan.Core.IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
        {

        }

        /// <summary>
        /// These action paths are also the cache keys, and ClearCache removes the two list keys.
        /// </summary>
        string action_getall = "api/device/getall";
        string action_activated = "api/device/getactivated";
        string action_update = "api/device/update";
        string action_getbyid = "api/device/getbyid";

        string action_getbyserialNumber = "api/device/getbyserialNumberid";


        public async Task<IEnumerable<Device>> GetAll()
        {
            IEnumerable<Device> value = null;
            if (FSCache.Contains(action_getall))
            {
                value = FSCache.Get<IEnumerable<Device>>(action_getall);
            }

            // An empty list counts as a miss, so an empty server response leads to a new request
            // on every call.
            if (value == null || !value.Any())
            {

                var result = await lc.Get<IEnumerable<Device>>(Url + "//" + action_getall);
                if (result.HasError) throw new Exception(result.Error);

                // Random.Next(10, 20) includes 10 and excludes 20, so a draw of 14 keeps the entry
                // for 14 minutes and the longest time is 19 minutes.
                var cacheTime = TimeSpan.FromMinutes(new Random().Next(10, 20));
                FSCache.GetOrAdd(action_getall, () =>
                {
                    return result.Value;
                }, cacheTime);
                value = result.Value;
            }

            return value;
        }

        public async Task<IEnumerable<Device>> GetActivated()
        {
            IEnumerable<Device> value = null;
            if (FSCache.Contains(action_activated))
            {
                value = FSCache.Get<IEnumerable<Device>>(action_activated);
            }

            if (value == null || !value.Any())
            {

                var result = await lc.Get<IEnumerable<Device>>(Url + "//" + action_activated);
                if (result.HasError) throw new Exception(result.Error);

                var cacheTime = TimeSpan.FromMinutes(new Random().Next(10, 20));
                FSCache.GetOrAdd(action_activated, () =>
                {
                    return result.Value;
                }, cacheTime);
                value = result.Value;
            }

            return value;
        }

        public async Task<Device> GetById(string id)
        {
            // Lookups by id are not cached, so each call makes a request to the server.
            var result = await lc.Get<Device>(Url + "//" + action_getbyid+"/"+id);
            if (result.HasError) throw new Exception(result.Error);

            return result.Value;
        }

        public async Task<Device> GetBySerialNumber(string id)
        {
            var result = await lc.Get<Device>(Url + "//" + action_getbyserialNumber + "/" + id);
            if (result.HasError) throw new Exception(result.Error);

            return result.Value;
        }

        public async Task<bool> Update(Device device)
        {
            var result = await lc.Post<bool>(Url + "//" + action_update, device);
            if (result.HasError) throw new Exception(result.Error);
            // This runs only after a post without an error, because an error throws on the line
            // above.
            ClearCache();
            return result.Value;

        }

        private void ClearCache()
        {
            FSCache.Remove(action_getall);
            FSCache.Remove(action_activated);
        }
    }
}
