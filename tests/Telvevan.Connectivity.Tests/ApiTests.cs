/*
 * Calls the connectivity admin API as the admin screens do, through IConnectivityService,
 * IUserManager, IMessageTemplateService and a TaskWizardServiceProxy resolved from the shared
 * ConnectivityHost. Most tests build a running HTTP-inbound channel without outbound through
 * AddDropChannel and post JSON to the server's drop/{id} route. They then read back the stored
 * messages, logs, statistics or the rendered answer. The test-run test instead posts a stopped
 * channel's message to channelruntest, and the task-wizard test watches a Quartz trigger in the
 * default scheduler. Classes in the same xUnit collection share the host and are not run in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Model;
using Xunit;
using static Telvevan.Connectivity.Tests.ConnectivityHost;

namespace Telvevan.Connectivity.Tests
{
    /// <summary>
    /// The connectivity API the admin screens call through the 021 client: messages and logs,
    /// audit log, message templates, test runs and the task wizard.
    /// </summary>
    [Collection("connectivity")]
    public class ApiTests
    {
        private readonly ConnectivityHost _host;

        public ApiTests(ConnectivityHost host) => _host = host;

        private IConnectivityService Service => _host.Get<IConnectivityService>();

        /// <summary>
        /// Builds a running channel with direct processing, an HTTP inbound using default listener
        /// settings and no outbound. EnableDetailLog is on so the script's log calls are stored.
        /// Script and ResponseTemplateID stay null unless given.
        /// </summary>
        private Task<ChannelInstance> AddDropChannel(string name, string script = null, string responseTemplateId = null) => Service.AddChannel(new ChannelInstance
        {
            Name = name,
            EnableDetailLog = true,
            Status = ChannelStatus.Running,
            MessageProcessType = MessageProcessType.Direct,
            Script = script,
            ResponseTemplateID = responseTemplateId,
            InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting()) },
            OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
        });

        private async Task<string> Drop(int channelId, object body)
        {
            // The body is the JSON serialization of the anonymous object, so new { name = "kim" }
            // arrives as {"name":"kim"}, the raw message checked later.
            var response = await _host.Post($"drop/{channelId}", new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task MessagesAndLogsOfAChannelAreQueriedAndResent()
        {
            // The script logs got followed by the name, which the log check below looks for.
            var channel = await AddDropChannel("api-messages", "log('got ' + message.Data.name);");
            await Drop(channel.ID, new { name = "kim" });

            // The message page is read with a size of 10 from offset 0, filtered to this channel.
            var page = await Service.QueryMessage(10, 0, new ChannelMessageFilter { ChannelId = channel.ID });
            var message = await Service.GetMessageById(page.Data.Single().ID);
            var logs = await Service.GetChannelLogs(channel.ID, -1);
            var statistic = await Service.GetChannelStatistic(channel.ID);
            // Resend stores the raw message again as a new message marked IsResend, which is why
            // the channel's message count rises from 1 to 2.
            Assert.True(await Service.Resend(channel.ID, new ChannelMessage { ChannelId = channel.ID, RawMessage = message.RawMessage, Status = JobStatus.New, ArrivedAt = DateTime.UtcNow, IsResend = true }));

            Assert.Equal(1, page.ItemsCount);
            Assert.Equal("{\"name\":\"kim\"}", message.RawMessage);
            Assert.Contains(logs, l => l.Message.Contains("got kim"));
            // Before the resend the channel has received one message and processed one
            // successfully.
            Assert.Equal("1 1", $"{statistic.Received} {statistic.Success}");
            Assert.Equal(2, (await Service.QueryMessage(10, 0, new ChannelMessageFilter { ChannelId = channel.ID })).ItemsCount);
            Assert.True(await Service.CleanLog(channel.ID));
            // After CleanLog the channel is expected to have no log rows left.
            Assert.Empty(await Service.GetChannelLogs(channel.ID));
        }

        [Fact]
        public async Task MessageRetentionRemovesTheOldLogsOfAChannel()
        {
            var channel = await AddDropChannel("api-retention", "log('got ' + message.Data.name);");
            await Drop(channel.ID, new { name = "kim" });
            // Logs live in a separate database named after the test database with
            // _connectivity_log appended. Their StartTime is set to 2000-01-01, far older than the
            // retention period, so the retention check removes them.
            _host.Query<int>(_host.Database + "_connectivity_log", "update channel_log set StartTime='2000-01-01' where ChannelId=@id", new { id = channel.ID });

            Assert.True(await Service.CheckMessageRetention(channel.ID));
            Assert.Empty(await Service.GetChannelLogs(channel.ID));
        }

        [Fact]
        public async Task AuditLogIsWrittenQueriedAndDeleted()
        {
            var users = _host.Get<IUserManager>();
            await users.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = "保存通道脚本成功", Result = "成功" });
            await users.CreateAuditLog(new AuditLog { Place = "报告", Operate = "print", Result = "成功" });

            // Filtering on the first place and a window of five minutes either side of now is
            // expected to find only the first entry.
            var page = await users.QueryAuditLogPagination(10, 0, new AuditLogFilter { Place = new[] { "通道管理" }, StartTime = DateTime.Now.AddMinutes(-5), EndTime = DateTime.Now.AddMinutes(5) });
            var places = await users.GetAuditLogPlaceNames();

            Assert.Equal("保存通道脚本成功", page.Data.Single().Operate);
            // Place names come back once each, and sorting makes the comparison independent of
            // their order.
            Assert.Equal(new[] { "报告", "通道管理" }, places.OrderBy(p => p));
            Assert.True(await users.DeleteAuditLogById(page.Data.Single().ID));
            // One entry remains after the delete, which holds only while no other test writes
            // audit entries to the shared database.
            Assert.Single(await users.GetAuditLogAll());
        }

        [Fact]
        public async Task MessageTemplatesAreManagedAndAnswerTheMessagesOfAChannel()
        {
            var templates = _host.Get<IMessageTemplateService>();
            var template = await templates.Create(new MessageTemplate
            {
                TemplateID = Guid.NewGuid().ToString(),
                TemplateName = "ack-json",
                TemplateText = "{\"ok\":true}",
                TemplateEngine = Telvevan.Core.Enums.TemplateEngineType.DotLiquid,
                ContentType = Telvevan.Core.Connectivity.ContentTypes.Json,
            });
            // The new text adds a {{name}} placeholder, so the answer below shows that the update
            // took effect.
            template.TemplateText = "{\"ok\":true,\"patient\":\"{{name}}\"}";
            Assert.True(await templates.Update(template));
            var channel = await AddDropChannel("api-template", responseTemplateId: template.TemplateID);

            var response = await _host.Post($"drop/{channel.ID}", new StringContent("{\"name\":\"lee\"}", Encoding.UTF8, "application/json"));
            // The channel answers with the rendered template under its JSON content type, and the
            // name lee from the dropped body fills the placeholder.
            Assert.Equal("{\"ok\":true,\"patient\":\"lee\"} application/json", await response.Content.ReadAsStringAsync() + " " + response.Content.Headers.ContentType.MediaType);
            // The filter name ack is part of ack-json and is expected to find this template alone.
            var page = await templates.QueryMessageTemplatesWithPagination(10, 0, new MessageTemplateFilter { TemplateName = "ack" });
            Assert.Equal(template.TemplateID, page.Data.Single().TemplateID);
            Assert.True(await templates.DeleteById(template.TemplateID));
            Assert.DoesNotContain(await templates.GetAll(false), t => t.TemplateID == template.TemplateID);
        }

        [Fact]
        public async Task ChannelTestRunProcessesAMessageWithoutTheListener()
        {
            // The channel is stopped and has no inbound listener, yet the test run below still
            // runs its script and response template.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "api-testrun",
                Status = ChannelStatus.Stop,
                Script = "message.Data.total = message.Data.a + message.Data.b; log('sum ' + message.Data.total);",
                ResponseTemplate = "total={{total}}",
                InBound = new InBoundSetting { Type = InBoundMethod.None, Content = "{}" },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });

            // With detail logging switched on, the script's log line sum 3 is expected among the
            // test result's logs.
            Assert.True(await Service.UpdateChannelEnableDetailLog(channel.ID, true));
            // As the debug screen asks it; read here as the server answers it (021's RunNewTest reads this answer
            // as TestResultClient while it names TestResult in $type, and returns null).
            var response = await _host.Post("channelruntest", new StringContent(JsonConvert.SerializeObject(new ChannelTestRequest { ChannelId = channel.ID, RawMessage = "{\"a\":1,\"b\":2}", ContentType = Telvevan.Core.Connectivity.ContentTypes.Json }), Encoding.UTF8, "application/json"));
            // The answer is read as TestResult; the script sets total to 1 + 2, so the template
            // total={{total}} gives total=3.
            var result = JsonConvert.DeserializeObject<TestResult>(await response.Content.ReadAsStringAsync());

            Assert.Equal("total=3", result.Data.Response);
            Assert.Contains(result.Logs, l => l.Message.Contains("sum 3"));
        }

        [Fact]
        public async Task TaskWizardJobRunsOnItsScheduleUntilStopped()
        {
            var channel = await AddDropChannel("api-taskwizard");
            // The proxy is built from the host's HTTP client and service manager.
            var tasks = new TaskWizardServiceProxy(_host.Http, _host.Get<IServiceManager>());

            // In this Quartz cron expression the first field is seconds, so 0/1 fires every second
            // and one firing is expected soon after the task starts.
            var added = await tasks.AddTaskWizTask(new TaskEditInfo
            {
                Name = "publish reports",
                TaskTriggerEnum = TaskTriggerEnum.CustomScript,
                CustomScript = "0/1 * * * * ?",
                StartTime = DateTime.Now,
                ActionType = ActionType.Customize,
                ActionDataType = ActionDataType.Exam,
                DeviceFilter = "Scanner (FS-1),Portable (FH-2)",
                DateSelectorRange = DateSelectorRange.Day,
                DateNumber = 1,
                DataCount = 20,
                ChannelID = channel.ID,
            });
            // Key tells whether the add succeeded, and Value carries a message and the stored
            // task, whose ID is used below.
            Assert.True(added.Key, added.Value.Key);
            var id = added.Value.Value.ID;
            Assert.True((await tasks.StarTask(id)).Key);

            // The task's trigger is looked up in the process's default Quartz scheduler under key
            // TaskJobs_{id} in group TaskGroup.
            var scheduler = await Quartz.Impl.StdSchedulerFactory.GetDefaultScheduler();
            var trigger = new Quartz.TriggerKey($"TaskJobs_{id}", "TaskGroup");
            // The previous fire time stays null until the trigger has fired once; Eventually is
            // given a limit of 10 to see it.
            var fired = await Eventually(() => scheduler.GetTrigger(trigger).Result?.GetPreviousFireTimeUtc(), f => f != null, 10);
            Assert.True((await tasks.StopTask(id)).Key);

            Assert.NotNull(fired);
            // Stopping pauses the trigger instead of removing it, and the stored task then reports
            // IsStart false.
            Assert.Equal(Quartz.TriggerState.Paused, await scheduler.GetTriggerState(trigger));
            Assert.False((await tasks.GetAllTaskWizar()).Value.Value.Single(t => t.ID == id).IsStart);
        }
    }
}
