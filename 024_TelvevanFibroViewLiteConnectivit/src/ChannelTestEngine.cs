/*
 * Runs channel definitions against a supplied raw message, building each test channel through
 * ChannelFactory with a mock queue. StartNewTest starts a test and records it under its id so that
 * GetLogs can later fetch its logs. RunNewTest runs a message once and returns the result without
 * registering anything. Registered tests live in one dictionary that is guarded by locking the
 * dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Connectivity
{
    internal class ChannelTestEngine : IChannelTestEngine
    {
        private IConnectivityService _connectivityService;
        private ILogger _log;
        private IServiceContainer _container;
        private ChannelFactory _factory;
        private IMessageHubProxy _hubProxy;
        /// <summary>
        /// Keyed by ChannelTest.Id; every access below locks on this dictionary instance.
        /// </summary>
        private IDictionary<string, ChannelTest> _runningTests = new Dictionary<string, ChannelTest>();
        /// <summary>
        /// One logger shared by every test started through StartNewTest.
        /// </summary>
        private TestRunChannelLogger _clogger = new TestRunChannelLogger();
        public ChannelTestEngine(IServiceContainer container, IMessageHubProxy proxy)
        {
            _container = container;
            _hubProxy = proxy;
            _connectivityService = _container.Resolve<IConnectivityService>();
            _log = _container.Resolve<ILogger>();
            _factory = new ChannelFactory(_container, _hubProxy);
        }

        public async Task<string> StartNewTest(ChannelTestRequest request)
        {
            try
            {
                var channel = await _connectivityService.GetChannel(request.ChannelId);
                if (channel == null)
                {
                    throw new ChannelTestException("Channel not found.");
                }

                var test = new ChannelTest(_factory.CreateChannel(channel , true), request.RawMessage, this._clogger, request.ContentType);
                // The test is registered only after Start succeeds, so a failed start leaves no
                // entry. A duplicate Id makes Add throw, and that error is logged and rethrown.
                await test.Start();
                lock (_runningTests)
                {
                    _runningTests.Add(test.Id, test);
                }
                return test.Id;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        public async Task<TestResult> RunNewTest(ChannelTestRequest request)
        {
            try
            {
                var channel = await _connectivityService.GetChannel(request.ChannelId);
                if (channel == null)
                {
                    throw new ChannelTestException("Channel not found.");
                }

                // A fresh logger per run keeps this run's logs apart from those of started tests.
                var test = new ChannelTest(_factory.CreateChannel(channel,true), request.RawMessage, new TestRunChannelLogger() , request.ContentType);
                return await test.RunOnce();
            }
            catch (Exception e)
            {
                _log.Error(e);
                // Failures, including an unknown channel, come back as a result holding one log
                // with the exception text and both times set to now, rather than being thrown.
                return new TestResult {Logs = new[]{new ChannelLog{ChannelId = request.ChannelId , EndTime = DateTime.UtcNow , StartTime = DateTime.UtcNow , Message = e.ToString()}}};
            }
        }

        public async Task<IEnumerable<ChannelLog>> GetLogs(string id)
        {
            try
            {
                ChannelTest test;
                bool found;
                lock (_runningTests)
                {
                    // Only the lookup is locked; the logs are awaited outside the lock. An unknown
                    // id yields an empty sequence, not an error.
                    found = _runningTests.TryGetValue(id , out test);
                }
                if (found)
                {
                    return await test.GetLogs();
                }
                else
                {
                    return Enumerable.Empty<ChannelLog>();
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        public void Clear()
        {
            lock (_runningTests)
            {
                // Drops every registration, after which GetLogs returns empty for those ids;
                // nothing is called on the tests themselves.
                _runningTests.Clear();
            }
        }
    }
}
