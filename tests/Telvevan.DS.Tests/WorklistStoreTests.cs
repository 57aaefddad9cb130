using System;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.DS.Tests
{
    /// <summary>
    /// api/worklist/add on a server whose Server.Db.Type is MySql, with connect_config.sqlite unreadable (as on Linux):
    /// the worklist service writes where the server keeps its data. (Run alone: the other DS classes point
    /// connect_config at the database through ServerNotices, and the service reads its database once.)
    /// </summary>
    [Collection("server")]
    public class WorklistStoreTests
    {
        private readonly ServerHost _host;
        public WorklistStoreTests(ServerHost host) => _host = host;

        [Fact]
        public async Task WorklistAddedThroughTheApiIsStoredOnTheMySqlServer()
        {
            var uid = "WS" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await new WorklistServiceProxy(_host.Http, _host.ServiceManager).Create(new Worklist
            {
                Uid = uid, Active = true, TimeBegin = DateTime.UtcNow, TargetDevice = "SN-WS",
                Patient = new Patient { DsPatientUid = "P" + uid, Code = "P" + uid, FirstName = "Eva", LastName = "Holm", Gender = Gender.Female },
            });

            Assert.Equal("Holm", _host.Query<string>("select p.LastName from fsconnect_worklist w join fsconnect_patient p on p.ID = w.PatientId where w.Uid = @uid", new { uid }).Single());
        }
    }
}
