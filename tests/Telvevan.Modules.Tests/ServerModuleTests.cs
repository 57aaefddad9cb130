/*
 * Covers four server modules through the shared test server. SendMessageService stores and lists
 * messages, BatchProcessService reads score records by worklist, and the LogDownload route returns
 * the log file from the server workspace. IModuleInfoService keeps module entries that a fresh
 * ModuleManager then loads from the workspace's module folder. That last test copies a real module
 * assembly into the folder so it can be loaded, and deletes the entry pointing at an absent file
 * before loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.SendMessage.Interfaces;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.Modules.Tests
{
    /// <summary>031 messages, 044 batch process, 025 log download and 038 module info.</summary>
    [Collection("server")]
    public class ServerModuleTests
    {
        private readonly ServerHost _host;
        public ServerModuleTests(ServerHost host) => _host = host;

        [Fact]
        public async Task SendMessage_StoresMessagesAndListsTheNewestFirst()
        {
            var messages = new SendMessageService(_host.Http, _host.ServiceManager);
            // Insert returns the new message's ID, which the ordering checks below rely on.
            var first = await messages.Insert(new SendMessages { FromName = "desk", ToName = "screen", MessageType = "Text", Title = "first", Content = "hello", CreateAt = DateTime.UtcNow });
            var second = await messages.Insert(new SendMessages { FromName = "desk", ToName = "screen", MessageType = "Text", Title = "second", Content = "again", CreateAt = DateTime.UtcNow });

            var listed = (await messages.Query()).ToList();
            Assert.True(second > first && first > 0);
            // The newest comes first: second was inserted later and has the larger ID.
            Assert.Equal(new[] { second, first }, listed.Select(m => m.ID));
            Assert.Equal(new[] { "second", "first" }, listed.Select(m => m.Title));
        }

        [Fact]
        public async Task BatchProcess_ListsTheScoreRecordsOfAWorklist()
        {
            // W-1 holds only B-1 and W-2 holds only B-2, so the lookup for W-2 must return B-2
            // alone.
            _host.Execute(@"insert into exam (ExamUID, InstitutionId, DeviceSerialNumber) values ('B-1', 'I-1', 'SN-1'), ('B-2', 'I-1', 'SN-1');
                insert into score_calculation_record (PatientID, ExamUID, WorklistUid, CreateTime, IsDelete, ReportStatus) values
                (1, 'B-1', 'W-1', UTC_TIMESTAMP(), 0, 1), (1, 'B-2', 'W-2', UTC_TIMESTAMP(), 0, 0);");
            var batch = new BatchProcessService(_host.Http, _host.ServiceManager);

            // The answer is nested: Key is the success flag and Value.Value holds the records.
            var byWorklist = await batch.GetByWorklistID("W-2");
            Assert.True(byWorklist.Key);
            Assert.Equal("B-2", byWorklist.Value.Value.Single().ExamUid);
        }

        [Fact]
        public async Task LogDownload_ReturnsTheServerLog()
        {
            // The log goes to log/logfile.txt under the workspace root, where the download route
            // reads it.
            var log = Directory.CreateDirectory(Path.Combine(_host.ServerWorkspace.Root.FullName, "log"));
            File.WriteAllText(Path.Combine(log.FullName, "logfile.txt"), "2024-01-01 INFO server started\n");
            var client = new HttpClient();

            // A plain HttpClient posts to the API route. ResultMessage comes back as the string
            // "true", and Data carries the file text unchanged.
            var response = await client.PostAsync(_host.Url + "/api/LogDownload/Download", new StringContent("{\"signature\":1}", Encoding.UTF8, "application/json"));
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("true", (string)body["ResultMessage"]);
            Assert.Equal("2024-01-01 INFO server started\n", (string)body["Data"]);
        }

        [Fact]
        public async Task ModuleInfo_KeepsModuleJson_ThatTheModuleManagerLoads()
        {
            var infos = _host.Get<IModuleInfoService>();
            var assembly = typeof(Telvevan.FibroViewLite.TimingTaskModule.TimingTaskModule).Assembly.Location;
            // Overwriting lets the copy succeed when the file is already in the module folder.
            File.Copy(assembly, Path.Combine(_host.ServerWorkspace.GetFolder("module").FullName, Path.GetFileName(assembly)), true);

            await infos.Add(new ModuleInfo { Id = "TimingTaskModule", Version = 1, Location = Path.GetFileName(assembly) });
            // "Missing" names a file that does not exist; Update then raises its Version to 2.
            await infos.Add(new ModuleInfo { Id = "Missing", Version = 1, Location = "missing.dll" });
            await infos.Update(new ModuleInfo { Id = "Missing", Version = 2, Location = "missing.dll" });
            Assert.Equal(2, (await infos.GetById("Missing")).Version);
            // While "Missing" is still recorded, only TimingTaskModule, whose file is present,
            // counts as installed.
            Assert.Equal(new[] { "TimingTaskModule" }, (await infos.GetInstalled()).Select(m => m.Id));
            Assert.Equal("Missing", (await infos.Delete(new ModuleInfo { Id = "Missing" })).Id);
            Assert.Equal(new[] { "TimingTaskModule" }, (await infos.GetAll()).Select(m => m.Id));

            // The manager gets a fresh container and its own logger but the same workspace, so it
            // loads what the service recorded.
            var manager = new ModuleManager(new AutofacServiceRegister(new ContainerBuilder()), StartupEnvironment.Server, new ESLogger("modules-tests"), _host.ServerWorkspace);
            await manager.LoadInstalled();
            Assert.Equal(new[] { "TimingTaskModule" }, manager.Modules.Select(m => m.ID));
            // The loaded module contributes an API registration whose Id is spelled
            // "BatcProcessAPI".
            Assert.Contains(manager.GetApiRegistration(), a => a.Id == "BatcProcessAPI");
        }
    }
}
