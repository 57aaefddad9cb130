/*
 * Connects a configured MLLP channel to the shared socket clients, passing received messages on
 * and answering them. Socket clients live in a static dictionary keyed by "host:port", so every
 * task with the same endpoint shares one connection, and GetSocketClient creates or reconnects it
 * on demand. StartListen starts a loop that every minute reconnects if needed and subscribes this
 * task to the client's MessageArrived. The handler filters each message, raises this task's
 * MessageArrived and sends an acknowledgment.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Model;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    public class MLLPTask
    {
        /// <summary>
        /// Shared by all MLLPTask instances; entries are never removed here, so a closed client
        /// stays cached and is reconnected on its next use.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MLLPSocketClient> SocketClients = new ConcurrentDictionary<string, MLLPSocketClient>();
        private static readonly TimeSpan ReconnectTimeSpan = new TimeSpan(0, 1, 0);

        private ChannelContext _context;
        private ILogger _logger;
        private Boolean _isStartedListen;

        public event Action<HL7V2Message> MessageArrived;

        public MLLPConnectionSetting Setting { get; }

        public MLLPTask(MLLPConnectionSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
        }

        public ITaskResult CanExecute()
        {
            var result = new TaskResult();

            try
            {
                result.Info("start to connect to HL7 server");

                // CheckSetting only records problems in the result without throwing, so the
                // connection attempt below still runs; a connect failure is caught and recorded as
                // an error.
                CheckSetting(Setting, ref result);
                GetSocketClient();

                result.Info("HL7 server is connected");
            }
            catch (Exception e)
            {
                result.Error("error occours to connect to HL7 server", e);
            }

            return result;
        }

        public void StartListen(ChannelContext context, ILogger logger)
        {
            lock (this)
            {
                if (_isStartedListen) return;

                _context = context;
                _logger = logger;
                _isStartedListen = true;
            }

            // Started outside the lock so the caller does not wait; the loop runs until StopListen
            // clears the flag.
            Task.Factory.StartNew(Reconnect);
        }

        private void Reconnect()
        {
            while (_isStartedListen)
            {
                try
                {
                    var socketClient = GetSocketClient();

                    // Removing before adding keeps exactly one subscription of this task's
                    // handler, however many times the loop runs on the same client.
                    socketClient.MessageArrived -= SocketClient_MessageArrived;
                    socketClient.MessageArrived += SocketClient_MessageArrived;
                }
                catch (Exception e)
                {
                    _logger.Error("error occours to connect to HL7 server", e);
                }

                // The flag is checked only after this one-minute sleep, so the loop can run for up
                // to a minute after StopListen.
                Thread.Sleep(ReconnectTimeSpan);
            }
        }

        public void StopListen()
        {
            lock (this)
            {
                if (_isStartedListen)
                {
                    try
                    {
                        // GetSocketClient may connect to the server just to unsubscribe; the flag
                        // is cleared even when that fails.
                        var socketClient = GetSocketClient();
                        socketClient.MessageArrived -= SocketClient_MessageArrived;
                    }
                    catch (Exception e)
                    {
                        _logger?.Error("error occours to disconnect to HL7 server", e);
                    }

                    _isStartedListen = false;
                }
            }
        }

        public ITaskResult SendMessage(string hl7Message)
        {
            var result = new TaskResult();

            try
            {
                result.Info("start to SEND message.");

                CheckSetting(Setting, ref result);

                var socket = GetSocketClient();
                // The reply returned by Send is not inspected, so a timeout that yields null is
                // still reported as success.
                socket.Send(hl7Message, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);

                result.Info("successfully SEND message.");
            }
            catch (Exception e)
            {
                result.Error("failed to SEND message.", e);
            }

            return result;
        }

        private MLLPSocketClient GetSocketClient()
        {
            // Locks on the type because the dictionary is shared by all tasks, so no two tasks
            // create or connect a client for the same key at once; if Connect throws, nothing is
            // added and the next call tries again.
            lock (typeof(MLLPTask))
            {
                var key = $"{Setting.Host}:{Setting.Port}";

                if (!SocketClients.TryGetValue(key, out var socketClient))
                {
                    socketClient = new MLLPSocketClient(Setting.Host, Setting.Port);
                    socketClient.Connect();

                    if (!SocketClients.TryAdd(key, socketClient))
                    {
                        socketClient.Close();
                        throw new Exception("error occours to add socketClient to dictionary");
                    }
                }
                else if(!socketClient.IsRunning)
                {
                    socketClient.Connect();
                }

                return socketClient;
            }
        }

        private void CheckSetting(MLLPConnectionSetting setting, ref TaskResult result)
        {
            if (setting == null)
            {
                result.Error("MLLPConnection Setting is null or empty.");
            }

            if (string.IsNullOrWhiteSpace(Setting.Host))
            {
                result.Error("MLLPConnection setting.Host is null or empty.");
            }

            // Valid TCP ports are 1 to 65535, so port 0 or 70000 is recorded as an error.
            if (setting.Port < 1 || Setting.Port > 65535)
            {
                result.Error("MLLPConnection setting.Port is out of range (1~65535).");
            }
        }

        /// <summary>
        /// Runs on the socket client's timer thread; being async void with no caller awaiting it,
        /// it catches every exception itself and logs it.
        /// </summary>
        private async void SocketClient_MessageArrived(HL7V2Message message)
        {
            if (message != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(Setting.MessageFilterCondition))
                    {
                        var dictionary = message.Parameters;
                        // The filter text is parsed and compiled anew for every message; its
                        // single parameter is the message's parameter dictionary, and the message
                        // is passed on only when the expression yields true.
                        var func = System.Linq.Dynamic.Core.DynamicExpressionParser.ParseLambda<HL7V2ParameterDictionary, bool>(null, false,
                            Setting.MessageFilterCondition,
                            dictionary).Compile();

                        if (func != null && func(dictionary))
                        {
                            MessageArrived?.Invoke(message);
                        }
                    }
                    else
                    {
                        MessageArrived?.Invoke(message);
                    }

                    // The acknowledgment is sent whether or not the filter let the message
                    // through.
                    await SendACKMessage(message);
                }
                catch (Exception e)
                {
                    _logger?.Error("error occours to handle the HL7 message", e);
                }
            }
        }

        private async Task SendACKMessage(HL7V2Message message)
        {
            if (message.MessageAcknowledgment != null)
            {
                // message is an ack message, and return directly
                return;
            }

            // AutoACK takes precedence, so a generated ACK is sent and no template is looked up;
            // both sends use a timeout of -1 and do not wait for a reply.
            if (Setting.AutoACK)
            {
                var ackMessage = HL7V2MessageHelper.GetAckMessage(message.MessageHeader);
                GetSocketClient().Send(ackMessage, -1);
            }
            else if (Setting.ACKTemplateID != null && _context != null)
            {
                var messageTemplateService = _context.Container.Resolve<IMessageTemplateService>();
                // The template is looked up by ID through the channel's container and rendered
                // from the message's JSON form; when no template is found, no acknowledgment is
                // sent.
                var template = await messageTemplateService.GetById(Setting.ACKTemplateID?.ToString());
                if (template != null)
                {
                    var ackMessage = MessageTemplateParser.Parse(message.JsonMessage, template.TemplateText, template.TemplateEngine);
                    GetSocketClient().Send(ackMessage, -1);
                }
            }
        }
    }
}
