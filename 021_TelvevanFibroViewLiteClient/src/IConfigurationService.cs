/*
 * Declares keyed configuration access: untyped and generic reads, typed setters that return a
 * value of their input type, and a bulk set of named values under an id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IConfigurationService
    {
        Task<object> GetInfo(string key);
        Task<T> Get<T>(string key);
        Task<string> SetString(string key, string value);
        Task<int> SetInt(string key, int value);
        Task<double> SetDouble(string key, double value);
        Task<bool> SetBool(string key, bool value);
        Task<object> Set(string id, IDictionary<string, object> values);
    }
}
