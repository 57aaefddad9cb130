using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Moq;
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
            var response = await _host.Post($"drop/{channelId}", new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task MessagesAndLogsOfAChannelAreQueriedAndResent()
        {
            var channel = await AddDropChannel("api-messages", "log('got ' + message.Data.name);");
            await Drop(channel.ID, new { name = "kim" });

            var page = await Service.QueryMessage(10, 0, new ChannelMessageFilter { ChannelId = channel.ID });
            var message = await Service.GetMessageById(page.Data.Single().ID);
            var logs = await Service.GetChannelLogs(channel.ID);
            var statistic = await Service.GetChannelStatistic(channel.ID);
            Assert.True(await Service.Resend(channel.ID, new ChannelMessage { ChannelId = channel.ID, RawMessage = message.RawMessage, Status = JobStatus.New, ArrivedAt = DateTime.UtcNow, IsResend = true }));

            Assert.Equal(1, page.ItemsCount);
            Assert.Equal("{\"name\":\"kim\"}", message.RawMessage);
            Assert.Contains(logs, l => l.Message.Contains("got kim"));
            Assert.Equal("1 1", $"{statistic.Received} {statistic.Success}");
            Assert.Equal(2, (await Service.QueryMessage(10, 0, new ChannelMessageFilter { ChannelId = channel.ID })).ItemsCount);
            Assert.True(await Service.CleanLog(channel.ID));
            Assert.Empty(await Service.GetChannelLogs(channel.ID));
        }

        [Fact]
        public async Task AuditLogIsWrittenQueriedAndDeleted()
        {
            var users = new UserManager(_host.Http, _host.Config, _host.Get<IServiceManager>(), log4net.LogManager.GetLogger("audit"));
            await users.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = "保存通道脚本成功", Result = "成功" });
            await users.CreateAuditLog(new AuditLog { Place = "报告", Operate = "print", Result = "成功" });

            var page = await users.QueryAuditLogPagination(10, 0, new AuditLogFilter { Place = new[] { "通道管理" }, StartTime = DateTime.Now.AddMinutes(-5) });
            var places = await users.GetAuditLogPlaceNames();

            Assert.Equal("保存通道脚本成功", page.Data.Single().Operate);
            Assert.Equal(new[] { "报告", "通道管理" }, places.OrderBy(p => p));
            Assert.True(await users.DeleteAuditLogById(page.Data.Single().ID));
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
            template.TemplateText = "{\"ok\":true,\"patient\":\"{{name}}\"}";
            Assert.True(await templates.Update(template));
            var channel = await AddDropChannel("api-template", responseTemplateId: template.TemplateID);

            Assert.Equal("{\"ok\":true,\"patient\":\"lee\"}", await Drop(channel.ID, new { name = "lee" }));
            var page = await templates.QueryMessageTemplatesWithPagination(10, 0, new MessageTemplateFilter { TemplateName = "ack" });
            Assert.Equal(template.TemplateID, page.Data.Single().TemplateID);
            Assert.True(await templates.DeleteById(template.TemplateID));
            Assert.DoesNotContain(await templates.GetAll(false), t => t.TemplateID == template.TemplateID);
        }

        [Fact]
        public async Task ChannelTestRunProcessesAMessageWithoutTheListener()
        {
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "api-testrun",
                Status = ChannelStatus.Stop,
                Script = "message.Data.total = message.Data.a + message.Data.b; log('sum ' + message.Data.total);",
                ResponseTemplate = "total={{total}}",
                InBound = new InBoundSetting { Type = InBoundMethod.None, Content = "{}" },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });

            Assert.True(await Service.UpdateChannelEnableDetailLog(channel.ID, true));
            var result = await Service.RunNewTest(channel.ID, "{\"a\":1,\"b\":2}", Telvevan.Core.Connectivity.ContentTypes.Json);

            Assert.Equal("total=3", Newtonsoft.Json.Linq.JObject.FromObject(result.Data)["Response"]?.ToString());
            Assert.Contains(result.Logs, l => l.Message.Contains("sum 3"));
        }

        [Fact]
        public async Task TaskWizardJobCollectsTheExamsOfItsPeriodOnItsSchedule()
        {
            var channel = await AddDropChannel("api-taskwizard");
            var queried = new TaskCompletionSource<string>();
            _host.Exams.Setup(e => e.QueryExam(It.IsAny<Expression<Func<Exam, bool>>>(), It.IsAny<int>(), It.IsAny<int>(), It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<ExamFilter>()))
                .Callback<Expression<Func<Exam, bool>>, int, int, string, bool, ExamFilter>((q, size, index, devices, details, filter) => queried.TrySetResult($"{size} {devices}"))
                .ReturnsAsync(new Exam[0]);
            _host.BatchProcess.Setup(b => b.GetInexistentExamUid(It.IsAny<IEnumerable<string>>())).ReturnsAsync(new string[0]);
            var tasks = new TaskWizardServiceProxy(_host.Http, _host.Get<IServiceManager>());

            var added = await tasks.AddTaskWizTask(new TaskEditInfo
            {
                Name = "publish reports",
                TaskTriggerEnum = TaskTriggerEnum.CustomScript,
                CustomScript = "0/1 * * * * ?",
                StartTime = DateTime.Now,
                ActionType = ActionType.Customize,
                ActionDataType = ActionDataType.Exam,
                DeviceFilter = "FibroScan (FS-1),Handy (FH-2)",
                DateSelectorRange = DateSelectorRange.Day,
                DateNumber = 1,
                DataCount = 20,
                ChannelID = channel.ID,
            });
            Assert.True(added.Key, added.Value.Key);
            var id = added.Value.Value.ID;
            Assert.True((await tasks.StarTask(id)).Key);

            var query = await Task.WhenAny(queried.Task, Task.Delay(10000)) == queried.Task ? queried.Task.Result : null;
            Assert.True((await tasks.StopTask(id)).Key);

            Assert.Equal("20 'FS-1', 'FH-2'", query);
            var all = await tasks.GetAllTaskWizar();
            Assert.False(all.Value.Value.Single(t => t.ID == id).IsStart);
        }
    }
}
