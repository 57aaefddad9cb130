/*
 * Holds a test run's channel logs and message response, mapped by Newtonsoft.Json to the JSON
 * names logs and data.
 */
using System.Collections.Generic;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Client
{
    public class TestResult
    {
        [JsonProperty(PropertyName = "logs")]
        public IEnumerable<ChannelLog> Logs { get; set; }

        [JsonProperty(PropertyName = "data")]
        public MessageResponse Data { get; set; }
    }
}
