/*
 * Exposes configuration over HTTP. Read actions serialise values from the inherited _config
 * object. Write actions set one or more values, persist them with Save, and then start a
 * background ConfigurationChange run through the plugin manager. A separate action reads single
 * parameters through the config parameter service resolved in the constructor, and another lists
 * the machine's shares. Every action catches all exceptions and turns them into the base class's
 * Error result, so a failure never escapes these methods.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.FibroViewLite.Plugin;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Dynamic;
using Newtonsoft.Json;
using Telvevan.Business.Interface.UserCase.Interface;

namespace Telvevan.FibroViewLite.Controllers
{
    public class ConfigurationApiController : ApiControllerBase
    {

        /// <summary>
        /// Supplied by the constructor and used only by RaiseEvent, to notify plugins after a
        /// configuration write.
        /// </summary>
        private IPluginManager _pluginManager;
        private IConfigParameterService _configParameterService;
        public ConfigurationApiController(IServiceContainer serviceContainer, IPluginManager pluginManager)
            : base(serviceContainer)
        {
            _pluginManager = pluginManager;
            // Resolved once per controller instance and used only by GetConfigParamValue, which
            // reads through this service rather than through _config.
            _configParameterService= serviceContainer.Resolve<IConfigParameterService>();
        }



        [HttpGet]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                return Json(_config.Value);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> Get(string key)
        {
            try
            {
                // The value is read as object, so the JSON carries whatever type the stored value
                // has.
                var value = _config.GetValue<object>(key);
                return Json(value);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetShareFolderInfomation()
        {
            try
            {
                // The disk shares of this machine (Windows share API), with their trustees.
                return Json(NetShare.GetShares("localhost", 0));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }



        [HttpPost]
        public async Task<IHttpActionResult> Set(string id, [FromBody] IDictionary<string, object> value)
        {
            try
            {
                // Every entry of the posted dictionary is applied in one call and followed by a
                // single Save, so a batch of keys costs one save.
                _config.Set(value);
                _config.Save();
                // The event is raised only after Save returns; if Set or Save throws, control
                // jumps to Error and plugins are not notified.
                RaiseEvent();
                return Json(value);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> SetString(string key, [FromBody] string value)
        {
            try
            {
                _config.SetValue(key, value);
                _config.Save();
                RaiseEvent();
                // The response holds the value read back from the configuration for the key, not
                // the posted input.
                return Json(_config.GetValue<object>(key));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        [HttpPost]
        public async Task<IHttpActionResult> SetDouble(string key, [FromBody] double value)
        {
            try
            {
                _config.SetValue(key, value);
                _config.Save();
                RaiseEvent();
                return Json(_config.GetValue<object>(key));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> SetInt(string key, [FromBody] int value)
        {
            try
            {
                _config.SetValue(key, value);
                _config.Save();
                RaiseEvent();
                return Json(_config.GetValue<object>(key));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> SetBool(string key, [FromBody] bool value)
        {
            try
            {
                _config.SetValue(key, value);
                _config.Save();
                RaiseEvent();
                return Json(_config.GetValue<object>(key));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        private void RaiseEvent()
        {
            // StartNew queues the plugin run on the thread pool and returns at once. The HTTP
            // response therefore does not wait for the plugins, and anything they throw stays on
            // that task instead of reaching the caller's catch block.
            Task.Factory.StartNew(() =>
            {
                _pluginManager.ExecuteEventType(PluginEventType.ConfigurationChange);
            });
        }

        /// <summary>
        /// Web API matches route values to parameter names without regard to case, so {paramkey}
        /// binds to paramKey.
        /// </summary>
        [Route("api/config/GetConfigParamValue/{paramkey}")]
        [HttpGet]
        public async Task<IHttpActionResult> GetConfigParamValue(string paramKey)
        {
            try
            {
                if (string.IsNullOrEmpty(paramKey))
                {
                    // This check runs before the service call, so a null or empty key gives 400
                    // without a lookup.
                    return BadRequest("Parameter key cannot be null or empty.");
                    
                }
                var configParam = await  _configParameterService.GetConfigParameterByKey(paramKey);
                // An empty stored value counts as missing: a key saved with "" gets 404, the same
                // as an unknown key.
                if (configParam==null ||string.IsNullOrEmpty(configParam.ConfigValue))
                {
                    return NotFound();
                }

                return Ok(configParam.ConfigValue);
                
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
    }
}
