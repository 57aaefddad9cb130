/*
 * Exposes create, update, lookup and delete actions for device properties, each passing its
 * arguments to the IDevicePropertyService resolved in the constructor and returning the service
 * result with status 200. When a property does not allow multiple values, Add looks for an
 * existing record, reuses its Id and updates it instead of inserting. A successful delete tells
 * the notification service that mobile devices changed. Every action logs exceptions through the
 * inherited _log and returns the base class's Error result.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.UserCase;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    public class DevicePropertyController : LicensedApiController
    {
        private IDevicePropertyService _devicePropertyService;
        /// <summary>
        /// Resolved from the container and called through ?. in the delete action, so a null
        /// resolution skips the notification instead of throwing.
        /// </summary>
        private INotificationService _notification;

        public DevicePropertyController(IServiceContainer container) : base(container)
        {
            _devicePropertyService = container.Resolve<IDevicePropertyService>();
            _notification = container.Resolve<INotificationService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> Add(DeviceProperty deviceProperty)
        {
            try
            {
                //check
                if (deviceProperty == null)
                {
                    // Null arrives when the body is missing or cannot be bound to DeviceProperty.
                    // This check comes first because reading AllowMutiple on null would throw.
                    return Error("DeviceProperty error : deviceProperty is invoal.");
                }
                //not allow mutiple value
                if (!deviceProperty.AllowMutiple)
                {
                    //check exist and return id
                    var existing = await _devicePropertyService.IsExist(deviceProperty);
                    // IsExist yields a matching record or null; a match turns this add into an
                    // update of that record.
                    if (existing != null)
                    {
                        // Copying the stored Id over the posted one is what makes Update target
                        // the existing record. The client then gets the Update result, not the
                        // true or false that the insert path returns.
                        deviceProperty.Id = existing.Id;
                        var updated = await _devicePropertyService.Update(deviceProperty);
                        return Ok(updated);
                    }
                }
                //add
                var success = (await _devicePropertyService.Add(deviceProperty)) >= 0;

                if (success)
                {
                    return Ok(true);
                }
                // A failed insert still answers 200 with false, so clients must read the body
                // rather than the status code.
                return Ok(false);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Update(DeviceProperty deviceProperty)
        {
            try
            {
                //check
                if (deviceProperty == null)
                {
                    return Error("DeviceProperty error : deviceProperty is invoal.");
                }
                // Unlike Add, Update makes no existence check: the posted object, Id included,
                // goes straight to the service.
                var success = await _devicePropertyService.Update(deviceProperty);
                return Ok(success);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetById([FromUri]int id)
        {
            try
            {
                // Whatever the service returns, null included, is sent back with status 200.
                var result = await _devicePropertyService.GetById(id);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetDeviceProperties()
        {
            try
            {
                var result = await _devicePropertyService.GetDeviceProperties();
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetByProperty(string property)
        {
            try
            {
                var result = await _devicePropertyService.GetByProperty(property);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetDevicesByValues(string property, string values)
        {
            try
            {
                // Both strings reach the service as they arrive, with no null or empty check in
                // this method.
                var result = await _devicePropertyService.GetDevicesByValues(property, values);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetByDeviceAndProperty([FromUri]string device, [FromUri]string property)
        {
            try
            {
                var result = await _devicePropertyService.GetByDeviceAndProperty(device, property);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetValuesByDeviceAndProperty([FromUri]string device, [FromUri]string property)
        {
            try
            {
                var result = await _devicePropertyService.GetValuesByDeviceAndProperty(device, property);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> DeleteByDeviceAndProperty([FromUri]string devices, [FromUri]string property)
        {
            try
            {
                var success = await _devicePropertyService.DeleteByDeviceAndProperty(devices, property);
                // The notification is sent only when the service reports success, so a call that
                // deletes nothing raises no MobileDevicesChanged event.
                if (success)
                {
                    _notification?.NotifyServerEvent(ServerEventType.MobileDevicesChanged);
                }
                return Ok(success);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetIssToAndInstitutionIDByDeviceNumber(string devices)
        {
            try
            {
                // The devices string is handed to the service as it arrives, with no check in this
                // method.
                var result = await _devicePropertyService.GetIssToAndInstitutionIDByDeviceNumber(devices);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

    }
}
