/*
 * Holds channel logs alongside an untyped data payload from a test result.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public class TestResultClient
    {
        public IEnumerable<ChannelLog> Logs { get; set; }
        public object Data { get; set; }
    }
}
