/*
 * Accepts channel test requests over HTTP and passes them to a test engine taken from the service
 * container when the controller is built. Starting a test returns a running id, while running one
 * returns the engine's result; stored logs can be read by id or cleared. Every action writes a log
 * line, awaits or calls the engine, and turns any exception into an Error result.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using System;
using System.Web.Http;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Connectivity
{
    /// <summary>
    /// 渠道对接测试
    /// </summary>
    public class ChannelTestController : ApiControllerBase
    {
        IChannelTestEngine _engine;

        public ChannelTestController(ILogger log, IConfiguration config, IServiceContainer container) : base(log, config)
        {
            // The container must be stored before the next line, because the engine is resolved
            // through this field.
            _container = container;
            _engine = _container.Resolve<IChannelTestEngine>();
        }

        /// <summary>
        /// 运行一个对接脚本
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Index([FromBody] ChannelTestRequest request)
        {
            // The request is written through its ToString, so the log text depends on how
            // ChannelTestRequest formats itself.
            _log.Info(string.Format("Requesting Channel Test {0}", request));
            try
            {
                // Only the running id from StartNewTest comes back here; the logs for that id can
                // be read later through Logs.
                var runningId = await _engine.StartNewTest(request);
                _log.Info("Requesting Channel Test Succeed, RunningId " + runningId);
                return Ok(runningId);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// 运行脚本
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Run([FromBody] ChannelTestRequest request)
        {
            _log.Info(string.Format("Requesting Run Channel Test {0}", request));
            try
            {
                // Unlike Index, this awaits RunNewTest and returns its result directly rather than
                // an id.
                var ret = await _engine.RunNewTest(request);
                _log.Info("Requesting Run Channel Test Success");
                return Ok(ret);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// 查询日志
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> Logs(string id)
        {
            _log.Info("Requesting Channel Test Logs " + id);
            try
            {
                // The id is passed to the engine without checks, so a null or unknown id is left
                // to GetLogs.
                var logs = await _engine.GetLogs(id);
                return Ok(logs);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// 清除日志
        /// </summary>
        [HttpDelete]
        public IHttpActionResult ClearTestLog()
        {
            _log.Info("Requesting ClearTestLog");
            try
            {
                _engine.Clear();
                // True is returned once Clear returns without throwing.
                return Ok(true);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
