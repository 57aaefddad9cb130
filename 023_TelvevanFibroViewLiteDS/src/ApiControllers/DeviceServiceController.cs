/*
 * Exposes device records over HTTP. The read endpoints return JSON lists or single devices from a
 * DeviceService. Update writes a device and then raises a ParamChange server event. Every action
 * wraps its work in try/catch and turns any exception into the base controller's Error result, so
 * no exception leaves an action unhandled.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class DeviceServiceController : BaseController
    {
        /// <summary>
        /// Built per controller instance from the base logger and the resolved data context
        /// provider; every action goes through it.
        /// </summary>
        DeviceService _svc;
        /// <summary>
        /// Update checks this for null before use, so a missing notification service only skips the
        /// event and does not fail the update.
        /// </summary>
        INotificationService _notification;
        public DeviceServiceController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
           
            _notification = serviceContainer.Resolve<INotificationService>();
            _svc = new DeviceService(_log,serviceContainer.Resolve<Repository.IDataContextProvider>());
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<IHttpActionResult> Get()
        {
            try
            {
                _log.Info($"Calling Device Service Get All");
                var devices = (await _svc.GetAll()).ToList();
                _log.Info($"End Calling Get All. {devices.Count} Item(s) retrieved");
                return Json(devices);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetActivated()
        {
            try
            {
                _log.Info($"Calling Device Service Get All");
                // Loads the full list and filters it in memory, keeping only devices whose Active
                // equals true; the log lines still read as Get All.
                var devices = (await _svc.GetAll()).Where(d=>d.Active==true).ToList();
                _log.Info($"End Calling Get All. {devices.Count} Item(s) retrieved");
                return Json(devices);
            }
            catch (Exception e)
            {
                return Error(e);
            }
          

           
        }
        [HttpGet]
        public IHttpActionResult GetById(string uid)
        {
            try
            {
                _log.Info($"Calling Device Service GetById " + uid);
                // This lookup is synchronous, and whatever GetDeviceById returns, including null,
                // is serialized as JSON.
                var dev = _svc.GetDeviceById(uid);
                _log.Info($"End Calling GetById. {dev}");
                return Json(dev);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
        [HttpGet]
        public IHttpActionResult GetBySerialNumberId(string uid)
        {
            try
            {
                _log.Info($"Calling Device Service GetBySerialNumberId " + uid);
                var dev = _svc.GetDeviceBySerialNumberId(uid);
                _log.Info($"End Calling GetBySerialNumberId. {dev}");
                return Json(dev);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        // POST api/<controller>
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody] Dtos.Device device)
        {
            try
            {
                // The null-conditional keeps this log line from throwing when the body did not
                // bind to a Device.
                _log.Info($"Calling Device Service Update [" + device?.SerialNumber + "]");
                var result = await _svc.Update(device);
                _log.Info($"End Calling Update. Result:{result}");

                // The event is sent only after Update returned without throwing, whatever the
                // value of result.
                if (_notification != null)
                {

                    _notification.NotifyServerEvent(Telvevan.Core.Data.ServerEventType.ParamChange);
                }
                return Json(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
