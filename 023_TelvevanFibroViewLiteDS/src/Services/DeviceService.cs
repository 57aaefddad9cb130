/*
 * Looks up, lists, inserts and updates Device rows through LinqToDB contexts from the injected
 * provider, opening and disposing one context per call. Token lookups go through an in-memory
 * ConcurrentDictionary keyed by sign-in token that lives as long as the service instance. Entries
 * come from GetDeviceByToken after a database hit or directly from AddLoginDevice, and nothing
 * here removes or refreshes them. Read and insert paths log any failure and rethrow it.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Repository;
using LinqToDB;
using LinqToDB.Async;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.DS.Services
{
    public class DeviceService : BaseService
    {

        /// <summary>
        /// Maps a token to a Device and is shared by all calls on this instance. A token is stored
        /// once: the first instance stored wins, and later adds for the same token are ignored.
        /// </summary>
        ConcurrentDictionary<string, Device> _cache = new ConcurrentDictionary<string, Device>();
        public DeviceService(ILogger logger, IDataContextProvider dbProvider) : base(logger, dbProvider)
        {
        }

        /// <summary>
        /// Shared instance whose setter is reachable only inside this assembly; it stays null until
        /// something assigns it.
        /// </summary>
        public static DeviceService Instance { get; internal set; }

        /// <summary>
        /// Returns the cached Device when the token is known; otherwise reads the database and
        /// caches a found device under its SigninToken. A null result is not cached, so an unknown
        /// token goes to the database on every call.
        /// </summary>
        public Device GetDeviceByToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentNullException(nameof(token));
            }
            try
            {
                logger.Info("get device by token " + token);
                if (_cache.ContainsKey(token))
                {
                    Device device = _cache[token];
                    logger.Info("device from cache [" + device.SerialNumber + "]");
                    return device;
                }
                using (var db = dbProvider.GetDb())
                {
                    var d = db.GetDeviceByToken(token);
                    logger.Info("device from db [" + d?.SerialNumber + "]");
                    if (d != null)
                    {
                        if (!_cache.ContainsKey(d.SigninToken))
                        {
                            _cache.TryAdd(d.SigninToken, d);
                        }
                    }
                    // Runs even when d is null, in which case nothing was added to the cache.
                    logger.Info("device add to cache [" + d?.SigninToken + "]");
                    return d;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }


        public Device GetDeviceById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }
            try
            {
                using (var db = dbProvider.GetDb())
                {
                    return db.GetDeviceById(id);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        public Device GetDeviceBySerialNumberId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }
            try
            {
                using (var db = dbProvider.GetDb())
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        return null;
                    }
                    // Returns null when no device has this serial number; when several do, the
                    // first row returned wins.
                    return db.GetTable<Device>().FirstOrDefault(x => x.SerialNumber == id);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }


        public async Task<IEnumerable<Device>> GetAll()
        {
            try
            {
                using (var db = dbProvider.GetDb())
                {
                // The list is materialized before the using block disposes the context. Returning
                // the deferred query instead would run it after the context is gone.
                return await db.GetTable<Device>().ToListAsync();    
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Both update methods send the whole row and return the affected-row count. Neither
        /// touches _cache, so a token already cached keeps returning the instance stored earlier.
        /// </summary>
        public async Task<int> Update(Device device)
        {
            using (var db = dbProvider.GetDb())
            {
                return await db.UpdateAsync(device);
            }
        }

        public async Task<int> UpdateInfo(Device device)
        {
            using (var db = dbProvider.GetDb())
            {
                return await db.UpdateAsync(device);
            }
        }

        /// <summary>
        /// Result codes: -1 for a null device, 0 when a row with the same Model and SerialNumber
        /// already exists, and otherwise the row count from the insert.
        /// </summary>
        public async Task<int> AddBoxDevice(Device device)
        {
            try
            {
                
                if (device == null)
                {
                    return -1;
                }
                using (var db = dbProvider.GetDb())
                {
                    var d= db.GetTable<Device>().FirstOrDefault(x=>x.Model== device.Model && x.SerialNumber== device.SerialNumber);
                    if (d == null)
                    {
                        return await db.InsertAsync(device);
                    }
                    else
                    {
                        return 0;
                    }
                }

            }
            catch (Exception ex)
            {
                 LogError(ex);
                throw;
            }
        }


        /// <summary>
        /// Seeds the cache without touching the database, so a later GetDeviceByToken for this
        /// token is answered from memory.
        /// </summary>
        public void AddLoginDevice(string token, Device device)
        {
            if (!_cache.ContainsKey(token))
            {
                _cache.TryAdd(token, device);
            }
        }
    }
}
