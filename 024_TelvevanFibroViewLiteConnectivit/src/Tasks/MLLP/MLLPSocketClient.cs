/*
 * Holds one TCP connection to an HL7 peer, reads MLLP-framed messages off it on a background task
 * and matches replies to sent messages by message control ID. Received messages go into
 * MessageQueue under that ID. Replies that carry an acknowledgment wait there for Send, which
 * polls the queue, while the timer raises MessageArrived for every other message and removes it.
 * Connect opens the socket and starts the timer and the receive task; Close, called by the receive
 * task on disconnect or by Send on failure, shuts the socket and stops the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    public class MLLPSocketClient
    {
        protected class TimedMessage
        {
            public string MessageControlID { get; set; }

            public bool IsAckMessage { get; set; }

            public HL7V2Message HL7Message { get; set; }

            public DateTime CreateTime { get; set; }
        }

        protected static readonly int DefaultBufferLength = 8192;
        protected static readonly int MessageQueueTimerPeriod = 1000;
        protected readonly ConcurrentDictionary<string, TimedMessage> MessageQueue = new ConcurrentDictionary<string, TimedMessage>();
        /// <summary>
        /// Queued acknowledgment messages that no Send collects are dropped by the timer once they
        /// are older than one hour.
        /// </summary>
        protected static readonly TimeSpan TimedMessageDiscardTimeSpan = new TimeSpan(1, 0, 0);

        public event Action<HL7V2Message> MessageArrived;
        public string Ip { get;}
        public int Port { get; }

        public bool IsRunning { get; private set; }

        protected MLLPMessageFileWriter MessageFileWriter { get; set; }
        protected Socket HL7ClientSocket { get; set; }
        protected Timer MessageQueueTimer { get; set; }

        public MLLPSocketClient(string ip, int port)
        {
            Ip = ip;
            Port = port;
            MessageFileWriter = new MLLPMessageFileWriter(ip, port);

            // The timer is created stopped (due time Infinite); Connect starts it and Close stops
            // it again, so the queue is only scanned while a connection is open.
            MessageQueueTimer = new Timer(ManageMessageQueue, null, System.Threading.Timeout.Infinite, MessageQueueTimerPeriod);
        }

        private void ManageMessageQueue(object state)
        {
            try
            {
                // Each pass runs once a second; any exception, including one thrown by a
                // MessageArrived handler, ends the pass silently and the remaining items wait for
                // the next tick.
                foreach (var item in MessageQueue.Values)
                {
                    if (DateTime.Now - item.CreateTime > TimedMessageDiscardTimeSpan)
                    {
                        MessageQueue.TryRemove(item.MessageControlID, out _);
                    }

                    if (!item.IsAckMessage)
                    {
                        MessageArrived?.Invoke(item.HL7Message);
                        MessageQueue.TryRemove(item.MessageControlID, out _);
                    }
                }
            }
            catch { }
        }

        public bool Connect()
        {
            lock (this)
            {
                if (this.IsRunning) return true;

                // IPAddress.Parse accepts only a literal address, so a host name here throws
                // FormatException before any socket is created.
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(Ip), Port);

                HL7ClientSocket = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                HL7ClientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                HL7ClientSocket.ReceiveTimeout = int.MaxValue;
                // If Connect throws, the timer and receive task are not started and IsRunning
                // stays false, so a later call tries again.
                HL7ClientSocket.Connect(remoteEP);

                MessageQueueTimer.Change(0, MessageQueueTimerPeriod);

                Task.Factory.StartNew(Receive);

                IsRunning = true;

                return true;
            }
        }

        private void Receive()
        {
            var buffer = new List<byte>(DefaultBufferLength);

            while (true)
            {
                try
                {
                    // Poll waits up to 1000 microseconds, so an idle connection is rechecked about
                    // every millisecond instead of spinning freely.
                    if (SocketConnected(HL7ClientSocket))
                    {
                        if (HL7ClientSocket.Available > 0)
                        {
                            byte[] buf = new byte[DefaultBufferLength];
                            long available = HL7ClientSocket.Available;
                            int total = 0;
                            int received = 0;

                            // Reads until at least the byte count reported before the first read
                            // has arrived, since a single Receive can return fewer bytes than are
                            // pending.
                            do
                            {
                                received = HL7ClientSocket.Receive(buf, buf.Length, SocketFlags.None);
                                total += received;
                                buffer.AddRange(HL7V2ByteHelper.CopyBytes(buf, 0, received));

                                // The inner loop lets several complete messages that arrived in
                                // one read be handled in turn; bytes after the last complete
                                // message stay in the buffer for the next read.
                                while (HL7V2MessageHelper.FindHL7Message(buffer, out var messageBytes, out var remainBytes))
                                {
                                    buffer = new List<byte>(DefaultBufferLength);
                                    buffer.AddRange(remainBytes);

                                    ProcessReceivedMessage(messageBytes);
                                }
                            } while (total < available);
                        }
                    }
                    else
                    {
                        this.Close();
                        break;
                    }
                }
                catch (Exception)
                {
                    this.Close();
                    break;
                }
            }
        }

        private bool SocketConnected(Socket socket)
        {
            if (socket == null) return false;

            bool part1 = socket.Poll(1000, SelectMode.SelectRead);
            bool part2 = (socket.Available == 0);
            if (part1 && part2)
                return false;
            else
                return true;
        }

        private void ProcessReceivedMessage(byte[] buffer)
        {
            var message = Encoding.UTF8.GetString(buffer);
            message = message.TrimEnd(' ', '\r', '\n');
            var header = HL7V2MessageHelper.GetMessageHeader(message);
            var ack = HL7V2MessageHelper.GetMessageAcknowledgment(message);

            // A message without a header has no control ID to key on, so it is dropped without
            // being queued or copied to disk.
            if (header == null)
            {
                return;
            }

            var json = HL7V2MessageHelper.ToJson(message, out var parameters);

            var hl7Message = new HL7V2Message
            {
                MessageHeader = header,
                MessageAcknowledgment = ack,
                TextMessage = message,
                SourceBuffer = buffer,
                JsonMessage = json,
                Parameters = parameters
            };

            var item = new TimedMessage
            {
                MessageControlID = header.MessageControlID,
                IsAckMessage = ack != null,
                HL7Message = hl7Message,
                CreateTime = DateTime.Now,
            };
            // Removing first makes a newer message with the same control ID replace the older one,
            // since TryAdd alone would keep the old entry.
            MessageQueue.TryRemove(header.MessageControlID, out _);
            MessageQueue.TryAdd(header.MessageControlID, item);

            MessageFileWriter.MessageIn(message);
        }

        public HL7V2Message Send(string hl7Message, int receiveTimeout = 30 * 1000)
        {
            try
            {
                MessageFileWriter.MessageOut(hl7Message);

                var messageHeader = HL7V2MessageHelper.GetMessageHeader(hl7Message);
                byte[] buffer = HL7V2MessageHelper.GetHL7MessageBytes(hl7Message);

                HL7ClientSocket.Send(buffer);

                // A zero or negative timeout sends without waiting and returns null, as MLLPTask
                // does for the acknowledgments it returns.
                if (receiveTimeout <= 0) return null;

                return WaitingForACKMessage(messageHeader, receiveTimeout);
            }
            catch (Exception e)
            {
                Close();
                throw e;
            }
        }

        private HL7V2Message WaitingForACKMessage(HL7V2MessageHeader messageHeader, int receiveTimeout)
        {
            var start = DateTime.Now;

            while (true)
            {
                // Polls every 10 ms; with the default 30000 ms timeout that is about 3000 checks
                // before null is returned. Whatever message first appears under the sent control
                // ID is taken and removed from the queue.
                if (MessageQueue.Count > 0 && MessageQueue.TryGetValue(messageHeader.MessageControlID, out var item))
                {
                    MessageQueue.TryRemove(messageHeader.MessageControlID, out _);
                    return item.HL7Message;
                }

                if ((DateTime.Now - start).TotalMilliseconds > receiveTimeout)
                {
                    return null;
                }

                Thread.Sleep(10);
            }
        }

        public void Close()
        {
            try
            {
                HL7ClientSocket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException ex)
            {
                // A SocketException with error code 10057 is ignored so the remaining steps
                // continue; any other error is rethrown, but the finally blocks still run.
                if (ex.ErrorCode != 10057)
                    throw ex;
            }
            finally
            {
                try
                {
                    HL7ClientSocket.Disconnect(false);
                }
                catch (SocketException ex)
                {
                    if (ex.ErrorCode != 10057)
                        throw ex;
                }
                finally
                {
                    try
                    {
                        HL7ClientSocket.Close();
                    }
                    finally
                    {
                        // This last step runs however the earlier steps end, so the timer stops
                        // and IsRunning becomes false, letting Connect open a new socket.
                        lock (this)
                        {
                            MessageQueueTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                            IsRunning = false;
                        }
                    }
                }

            }
        }
    }
}
