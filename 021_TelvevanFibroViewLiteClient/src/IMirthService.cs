/*
 * Declares one async call that submits an untyped worklist object and reports success as a bool.
 */
namespace Telvevan.FibroViewLite.Client
{
    using Telvevan.Core;
    using Newtonsoft.Json;
    using System.Net.Http;

    public interface IMirthService
    {
        System.Threading.Tasks.Task<bool> AddWorklist(object worklist);
    }
}
