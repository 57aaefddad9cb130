/*
 * Checks JobMessage's arrival factory and its status flags, and MessageData built from an object,
 * a list of rows and a single pair. It also checks MessageData's merge with and without overwrite,
 * a clone that is independent of the original, and the key order of its JSON output.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Xunit;

namespace Telvevan.Core.Tests
{
    public class ConnectivityTests
    {
        [Fact]
        public void JobMessage_NewArrive_AndErrorKeysOnItsData()
        {
            // NewArrive marks the message Arrived with a JSON content type and stamps ArrivedAt.
            var msg = JobMessage.NewArrive("{\"a\":1}", tag: "HTTP");
            Assert.Equal(JobStatus.Arrived, msg.Status);
            Assert.Equal(ContentTypes.Json, msg.RawContentType);
            Assert.NotNull(msg.ArrivedAt);

            // Sets the key whether or not it is there, creating Data when it is missing.
            msg.IsExitKeyAdd("Error", null);
            msg.IsExitKeyAdd("Error", "failed");
            Assert.Equal("failed", msg.Data["Error"]);

            msg.Status = JobStatus.Duplicated;
            // IsDuplicated is derived from Status; it is not stored separately.
            Assert.True(msg.IsDuplicated);
        }

        [Fact]
        public void MessageData_FromObjectsRowsAndPairs_MergesClonesAndSerializes()
        {
            // The anonymous object's property names become the keys.
            var filter = new MessageData(new { FromDate = "2024-01-01", TargetDevices = "SN1" });
            Assert.Equal("SN1", filter.GetStringValue("TargetDevices"));
            // A list of rows is stored under the "items" key.
            Assert.IsAssignableFrom<IEnumerable<IDictionary<string, object>>>(new MessageData(new List<IDictionary<string, object>>())["items"]);
            Assert.Equal(5, new MessageData(new KeyValuePair<string, object>("queue", 5)).GetIntValue("queue"));

            var data = new MessageData(new Dictionary<string, object> { { "Id", 1 }, { "Patient", new Dictionary<string, object> { { "Name", "Li" } } } });
            // With false, the existing Id 1 stays and only the missing Code is added; the default
            // overwrite then replaces Id with 3.
            data.Merge(new Dictionary<string, object> { { "Id", 2 }, { "Code", "C" } }, false);
            Assert.Equal(1, data.GetIntValue("Id"));
            Assert.Equal("C", data["Code"]);
            data.Merge(new Dictionary<string, object> { { "Id", 3 } });
            Assert.Equal(3, data.GetIntValue("Id"));

            var clone = (MessageData)data.Clone();
            // Clone copies the nested Patient dictionary too, so the original keeps "Li".
            clone.SetValue("Patient.Name", "Wang");
            Assert.Equal("Li", data.GetStringValue("Patient.Name"));

            // Keys serialize in insertion order; Id keeps its first position after being
            // overwritten, and the merged Code comes last.
            Assert.Equal("{\"Id\":3,\"Patient\":{\"Name\":\"Li\"},\"Code\":\"C\"}", JsonConvert.SerializeObject(data));
        }
    }
}
