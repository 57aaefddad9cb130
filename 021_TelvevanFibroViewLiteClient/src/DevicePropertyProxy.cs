/*
 * Client proxy for device properties. Each method builds a route from Url, an api/deviceProperty
 * action name set in InitQueryUrl and any path segments, then calls this class's own http client.
 * Every call method follows one pattern: a null result, or one with HasError, is turned into an
 * exception inside the try. The catch converts that exception, and any transport failure, into
 * false for writes or null for reads. Callers therefore see the same false or null for server
 * errors, network errors and a null Value.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValueTuple = System.ValueTuple<string, string, string>;

namespace Telvevan.FibroViewLite.Client
{
    public class DevicePropertyProxy : DataServiceProxy<DeviceProperty>, IDevicePropertyProxy
    {
        /// <summary>
        /// This class's own copy of the web client; it is filled in the constructor, hides the base
        /// class's http and is used by every call here.
        /// </summary>
        private readonly IWebClient http;
        private readonly ILogger logger;
        /// <summary>
        /// Route names, null until InitQueryUrl assigns them.
        /// </summary>
        string action_getAll;
        string action_getbyproperty;
        string action_getbydeviceandproperty;
        string action_getvaluesbydeviceandproperty;
        string action_getbyid;
        string action_deletebydeviceproperty;
        string action_GetIssToAndInstitutionIDByDeviceNumber;
        string action_getdevicesbyvalues;

        public DevicePropertyProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            this.http = http;
        }

        public async Task<bool> Add(DeviceProperty deviceProperty)
        {
            try
            {
                var result = await http.Post<bool>(Url + "//" + action_create, deviceProperty);
                // result?.Error stops a null result from throwing NullReferenceException here; the
                // Exception thrown is caught below and becomes false.
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteByDeviceAndProperty(string devices, string property)
        {
            try
            {
                // devices and property are appended as two path segments without encoding, and the
                // body is null.
                var result = await http.Post<bool>(Url + "//" + action_deletebydeviceproperty + "/" + devices + "/" + property, null);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<DeviceProperty> GetByDeviceAndProperty(string device, string property)
        {
            try
            {
                var url = Url + "//" + action_getbydeviceandproperty + "/" + device + "/" + property;
                var result = await http.Get<DeviceProperty>(url);
                // A missing property and a failed call both come back as null.
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;

            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<IEnumerable<DeviceProperty>> GetValuesByDeviceAndProperty(string device, string property)
        {
            try
            {
                var url = Url + "//" + action_getvaluesbydeviceandproperty + "/" + device + "/" + property;
                // Returns a collection, rather than one DeviceProperty, for the same device and
                // property pair.
                var result = await http.Get<IEnumerable<DeviceProperty>>(url);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;

            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<DeviceProperty> GetById(int id)
        {
            try
            {
                var result = await http.Get<DeviceProperty>(string.Format("{0}//{1}/{2}", Url, action_getbyid, id));
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<IEnumerable<DeviceProperty>> GetByProperty(string propertyName)
        {
            try
            {
                // propertyName alone selects the entries; any failure gives null.
                var result = await http.Get<IEnumerable<DeviceProperty>>(Url + "//" + action_getbyproperty + "/" + propertyName);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<IEnumerable<string>> GetDevicesByValue(string propertyName, string value)
        {
            try
            {
                // Returns the strings the server sends for this property name and value, both
                // placed in the path unencoded.
                var result = await http.Get<IEnumerable<string>>(Url + "//" + action_getdevicesbyvalues + "/" + propertyName + "/" + value);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;

            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<IEnumerable<DeviceProperty>> GetDeviceProperties()
        {
            try
            {
                // Fetches every device property with no filter.
                var result = await http.Get<IEnumerable<DeviceProperty>>(Url + "//" + action_getAll);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<IEnumerable<ValueTuple>> GetIssToAndInstitutionIDByDeviceNumber(string devices)
        {
            try
            {
                // This route joins Url and the action with one slash, where the other routes here
                // use two; each element is a three-string tuple.
                var result = await http.Get<IEnumerable<ValueTuple>>(Url + "/" + action_GetIssToAndInstitutionIDByDeviceNumber + "/" + devices);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override void InitQueryUrl()
        {
            // action_create and action_update are base-class fields that Add and Update use; the
            // rest are declared in this class.
            action_create = "api/deviceProperty/add";
            action_update = "api/deviceProperty/update";
            action_getbyid = "api/deviceProperty/getbyid";
            action_getAll = "api/deviceProperty/getdeviceproperties";
            action_getbyproperty = "api/deviceProperty/getbyproperty";
            action_getbydeviceandproperty = "api/deviceProperty/getbydeviceandproperty";
            action_getvaluesbydeviceandproperty = "api/deviceProperty/action_getvaluesbydeviceandproperty";
            action_deletebydeviceproperty = "api/deviceProperty/deletebydeviceandproperty";
            action_GetIssToAndInstitutionIDByDeviceNumber = "api/deviceProperty/GetIssToAndInstitutionIDByDeviceNumber";
            action_getdevicesbyvalues = "api/deviceProperty/getdevicesbyvalues";
        }

        /// <summary>
        /// Overrides the base Update so that updates go through this class's http client with the
        /// same false-on-any-failure handling as Add.
        /// </summary>
        public override async Task<bool> Update(DeviceProperty deviceProperty)
        {
            try
            {
                var result = await http.Post<bool>(Url + "//" + action_update, deviceProperty);
                if (result == null || result.HasError) throw new Exception(result?.Error);

                return result.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
