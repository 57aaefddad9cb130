/*
 * Listens for TCP connections on a port, accepts clients on a background loop and starts the base
 * class's receive loop for each, keeping client sockets in a map keyed by remote endpoint. Each
 * incoming message is decoded, archived and answered with an acknowledgment on the same socket
 * before OnMessageArrived fires, while connect and disconnect events report the client key. Bind
 * must run first because it creates the listener, client map and cancellation token; Unbind or
 * Dispose cancels the loops and releases the sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using System.Text;
using System.IO;
using Telvevan.FibroViewLite.Connectivity.Tasks.MLLP;
using Newtonsoft.Json;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.Core;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.Core.Connectivity;

namespace HL7Plugins
{
    public class MLLPSocketServer : MLLPSocketBase
    {
        private IServerWorkspace _workSpace;

        private CancellationTokenSource _tokenSource;
        private Socket _socketServer;
        /// <summary>
        /// Accepted sockets keyed by RemoteEndPoint text in ip:port form; created in Bind, so null
        /// before it.
        /// </summary>
        private Dictionary<string, Socket> _clients;
        public int Port { get; }

        public event Action<string> ClientConnected;
        public event Action<string> ClientDisconnected;
        public event Action<string> OnMessageArrived;

        private ILogger _log;

        /// <summary>
        /// Chooses how AutoAck replies are built in ProcessReceivedMessage; only the second
        /// constructor sets it and messageTemplateModel.
        /// </summary>
        private string ACKTemplateID;

        private MessageTemplate messageTemplateModel;
        /// <summary>
        /// Encoding.GetEncoding throws for an unknown name, so a bad encoding setting fails
        /// construction; this overload leaves the ACK template fields null.
        /// </summary>
        public MLLPSocketServer(int port, bool autoAck, bool saveAsFile, int sendTimeout, string encoding, IServerWorkspace workspace, ILogger log)
        {
            _log = log;
            this.Port = port;
            this.AutoAck = autoAck;
            this.SaveAsFile = saveAsFile;
            this.WriteTimeout = sendTimeout;
            this._workSpace = workspace;
            this.EncodingString = encoding;
            this._encoding = Encoding.GetEncoding(encoding);
        }

        /// <summary>
        /// As above, plus ACK template settings; mLLPConnectionSetting must not be null or reading
        /// its ACKTemplateID throws.
        /// </summary>
        public MLLPSocketServer(int port, bool autoAck, bool saveAsFile, int sendTimeout, string encoding, IServerWorkspace workspace, ILogger log, MLLPConnectionSetting mLLPConnectionSetting, MessageTemplate messageTemplate)
        {
            _log = log;
            this.Port = port;
            this.AutoAck = autoAck;
            this.SaveAsFile = saveAsFile;
            this.WriteTimeout = sendTimeout;
            this._workSpace = workspace;
            this.EncodingString = encoding;
            this._encoding = Encoding.GetEncoding(encoding);
            this.ACKTemplateID = mLLPConnectionSetting.ACKTemplateID;
            this.messageTemplateModel = messageTemplate;
        }

        public void Bind()
        {
            // Listens on every local interface at Port.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, this.Port);

            this._socketServer = new Socket(SocketType.Stream, ProtocolType.Tcp);

            _socketServer.SendTimeout = WriteTimeout; // set SendTimeout to the same as WriteTimeout option
            _socketServer.ReceiveTimeout = 0;

            this._socketServer.Bind(endPoint);
            // Backlog of 10 pending connections; the map and token are created before Accept
            // because its loop and the receive loops use them straight away.
            this._socketServer.Listen(10);

            this._clients = new Dictionary<string, Socket>();

            this._tokenSource = new CancellationTokenSource();
            this.Accept(_tokenSource.Token);
        }

        private void Accept(CancellationToken cancelToken)
        {
            // 非阻塞连接循环.
            Task.Run(async () =>
            {
                while (!cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // Blocks this pool thread until a client connects; once Unbind closes the
                        // listener it throws and the loop ends.
                        var socketClient = _socketServer.Accept();

                        socketClient.SendTimeout = WriteTimeout; // set SendTimeout to the same as WriteTimeout option
                        socketClient.ReceiveTimeout = 0;

                        string clientKey = socketClient.RemoteEndPoint.ToString();

                        // notify that client connected
                        this.ClientConnected?.Invoke(clientKey);

                        if (_clients != null)
                        {
                            // A reconnect from the same endpoint replaces the entry; the earlier
                            // socket is dropped from the map without being released here.
                            if (_clients.ContainsKey(clientKey))
                            {
                                _clients.Remove(clientKey);
                            }

                            _clients.Add(clientKey, socketClient);
                        }


                        // Every receive loop shares the server's token, so Unbind stops them all;
                        // errors go to ReceiveError and decoded text to OnNextMessage.
                        this.Receive(socketClient, this.ReceiveError, this.OnNextMessage, cancelToken);
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex);
                        // Stops on cancellation or a disposed listener; other failures are printed
                        // and accepting continues.
                        if (cancelToken.IsCancellationRequested || ex is ObjectDisposedException)
                        {
                            break;
                        }
                    }
                }
            }).ConfigureAwait(false);
        }

        private void OnNextMessage(string msg)
        {
            this.OnMessageArrived?.Invoke(msg);
        }

        /// <summary>
        /// ObjectDisposedException is ignored with no event; otherwise ClientDisconnected fires,
        /// and the socket is removed and released only if still mapped, with release errors
        /// swallowed.
        /// </summary>
        private void ReceiveError(Socket receiveSocket, Exception exception)
        {
            if (!(exception is ObjectDisposedException))
            {
                string clientKey = receiveSocket.RemoteEndPoint.ToString();

                // notify that client disconnected
                this.ClientDisconnected?.Invoke(clientKey);

                if (_clients != null && _clients.ContainsKey(clientKey))
                {
                    _clients.Remove(clientKey);

                    try
                    {
                        this.ReleaseSocket(receiveSocket);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Runs inside the receive loop for each message: decode via the base, archive, build and
        /// send an ACK on the same socket, then return the text that reaches OnMessageArrived.
        /// </summary>
        protected override string ProcessReceivedMessage(Socket receiveSocket, byte[] buffer)
        {
            var message = base.ProcessReceivedMessage(receiveSocket, buffer);
            Utility.ArchiveHL7Inbound(this._workSpace?.BackupRoot.FullName, message, this._log);

            HL7V2MessageHeader messageHeader = HL7V2MessageHelper.GetMessageHeader(message);
            HL7V2MessageAcknowledgment messageAcknowledgment = HL7V2MessageHelper.GetMessageAcknowledgment(message);
            string ackMessage;

            if (AutoAck)
            {
                HL7V2ParameterDictionary paramDict;
                // With AutoAck the reply comes from the message as JSON plus a new messageUUID: a
                // rendered template when ACKTemplateID and the template are both set, the Message
                // value when only the ID is set or the JSON has that key, otherwise empty.
                var jsonMessage = HL7V2MessageHelper.ToJson(message, out paramDict);//JSON消息
                IDictionary<string, object> jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<IDictionary<string, object>>(jsonMessage);
                string messageUUID = Guid.NewGuid().ToString();
                jsonObj.Add("messageUUID", messageUUID);

                string ackMessageBody = string.Empty;

                if (!string.IsNullOrEmpty(ACKTemplateID))
                {
                    if (this.messageTemplateModel != null)
                    {
                        ackMessageBody = MessageTemplateParser.Parse(jsonObj ?? new MessageData(), this.messageTemplateModel.TemplateText, this.messageTemplateModel.TemplateEngine);
                    }
                    else
                    {
                        ackMessageBody = jsonObj.GetStringValue((KeyPath)"Message");
                    }
                }
                else if (jsonObj.ContainsKey("Message"))
                {
                    ackMessageBody = jsonObj.GetStringValue((KeyPath)"Message");
                }

                ackMessage = ackMessageBody;
            }
            else
            {
                // Without AutoAck, HL7V2MessageHelper builds the reply from the parsed header.
                ackMessage = HL7V2MessageHelper.GetAckMessage(messageHeader);
            }

            // An empty reply still goes out as a frame holding only the begin and end markers.
            Send(receiveSocket, ackMessage, this._encoding);

            return message;
        }

        public void Unbind()
        {
            // Cancel first so the loops exit at their next check; closing the listener then breaks
            // the blocking Accept, and client sockets are released last.
            _tokenSource?.Cancel();
            if (this._socketServer != null)
            {
                this.ReleaseSocket(this._socketServer);
            }
            this.ReleaseAcceptedSocket();
        }

        private void ReleaseAcceptedSocket()
        {
            if (_clients == null)
            {
                return;
            }

            // Iterates a copy of the keys because entries are removed inside the loop;
            // ClientDisconnected fires for each client whether or not its release threw.
            foreach (var clientKey in _clients.Keys.ToArray())
            {
                var socket = _clients[clientKey];
                try
                {
                    this.ReleaseSocket(socket);
                }
                catch (Exception)
                {

                }

                // notify that client disconnected
                this.ClientDisconnected?.Invoke(clientKey);

                _clients.Remove(clientKey);


            }
        }

        /// <summary>
        /// Encoding for outgoing ACK frames, resolved from the same name as EncodingString.
        /// </summary>
        private Encoding _encoding;

        #region IDisposable Support

        /// <summary>
        /// Unbind checks each field for null, so disposing before Bind does nothing beyond the base
        /// call.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            this.Unbind();
        }


        #endregion
    }
}
