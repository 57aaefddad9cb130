/*
 * Frames, sends and receives HL7 v2 messages over TCP sockets using start and end marker bytes.
 * Receive runs a background polling loop per socket that buffers raw bytes, cuts out complete
 * messages with HL7V2MessageHelper, decodes each through the overridable ProcessReceivedMessage
 * and passes the text to a callback. Send wraps outgoing text in the same markers, ReleaseSocket
 * tears a connection down, and SaveMessageToFile can write messages to disk.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Tasks.MLLP;
using Telvevan.FibroViewLite.Connectivity.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HL7Plugins
{
    public class MLLPSocketBase : IDisposable
    {
        /// <summary>
        /// http://javadocsearch.com/aboutfile.jspa?filepath=%2Forg%2Fgenitalium%2Fmllpserver%2F&filename=Delimiters.java&version=net.sourceforge.mllpserver_1.11.2
        /// </summary>

        public static readonly byte[] BeginBytes = new[] { (byte)0x0B };
        public static readonly byte[] LineBytes = new byte[] { 0x0D };
        public static readonly byte[] EndBytes = new byte[] { 0x1C, 0x0D };

        public static readonly int DefaultBufferLength = 8192;

        public bool AutoAck { get; set; }

        public bool SaveAsFile { get; set; }

        /// <summary>
        /// Send timeout only derived classes can set; the server copies it onto its listening and
        /// accepted sockets.
        /// </summary>
        public int WriteTimeout
        {
            get;
            protected set;
        }

        /// <summary>
        /// Name of the encoding of incoming bytes; ProcessReceivedMessage stores GB18030 here when
        /// it is null or empty.
        /// </summary>
        public string EncodingString { get; set; }

        /// <summary>
        /// 开始接收消息
        /// </summary>
        protected virtual void Receive(Socket receiveSocket, Action<Socket, Exception> onError, Action<string> onNextMessage, CancellationToken cancellation)
        {
            // 非阻塞连接循环.
            Task.Factory.StartNew(async () =>
            {
                // Holds received bytes not yet part of a complete message, so a frame split across
                // reads or polls is joined before extraction.
                List<byte> bytesBuffer = new List<byte>(DefaultBufferLength);

                // Polls about once a second until cancelled; the continue below jumps to that
                // cancellation check, and a closed peer or any exception ends the loop.
                do
                {
                    // 异步接收指令.
                    await Task.Delay(1000);

                    try
                    {
                        if (SocketConnected(receiveSocket))
                        {

                            if (receiveSocket.Available <= 0) { continue; }

                            byte[] bytes = new byte[DefaultBufferLength];
                            // Snapshot of bytes waiting now; reading goes on until at least this
                            // many are read, and later arrivals wait for the next poll.
                            int receiveBytes = receiveSocket.Available;

                            // https://stackoverflow.com/questions/5182521/c-sharp-socket-receiving-multiple-packets/5182618#5182618
                            // https://stackoverflow.com/questions/1503525/sockets-multiple-packages-received
                            int readBytes = 0;
                            int count = 0;
                            do
                            {
                                count = receiveSocket.Receive(bytes, bytes.Length, SocketFlags.None);
                                readBytes += count;

                                bytesBuffer.AddRange(HL7V2ByteHelper.CopyBytes(bytes, 0, count));

                                // Pulls out each complete message and keeps only the leftover; one
                                // full frame plus half of the next yields one message and keeps
                                // the half.
                                while (HL7V2MessageHelper.FindHL7Message(bytesBuffer, out byte[] messageBuffer, out byte[] remainBuffer))
                                {
                                    // remained buffer
                                    bytesBuffer = new List<byte>(DefaultBufferLength);
                                    bytesBuffer.AddRange(remainBuffer);

                                    string message = ProcessReceivedMessage(receiveSocket, messageBuffer);

                                    onNextMessage?.Invoke(message);
                                }
                            }
                            while (readBytes < receiveBytes);
                        }
                        else
                        {
                            // The peer has closed, so the socket is torn down and the loop ends
                            // without calling onError.
                            ReleaseSocket(receiveSocket);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is printed and reported once, then the loop stops; an
                        // exception from onError itself is only printed.
                        try
                        {
                            System.Console.WriteLine(ex);
                            onError?.Invoke(receiveSocket, ex);
                        }
                        catch (Exception innerEx)
                        {
                            System.Console.WriteLine(innerEx);
                        }

                        break;
                    }
                } while (!cancellation.IsCancellationRequested);
            });
        }

        /// <summary>
        /// Shutdown, disconnect without reuse, then close; each step runs even if an earlier one
        /// throws, errors with code 10057 are ignored and others are rethrown.
        /// </summary>
        protected virtual void ReleaseSocket(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException ex)
            {
                if (ex.ErrorCode != 10057)
                    throw ex;
            }
            finally
            {
                //关闭之前，断开连接，为了对方能收到正常关闭的信号
                try
                {
                    socket.Disconnect(false);
                }
                catch (SocketException ex)
                {
                    if (ex.ErrorCode != 10057)
                        throw ex;
                }
                finally
                {
                    socket.Close();
                }
            }
        }

        /// <summary>
        /// Sends one frame: begin marker, lines joined by LineBytes, end marker. Splitting on CR
        /// and LF without empty entries turns "MSH|a\r\nPID|b\r\n" into MSH|a, separator, PID|b;
        /// null sends only the markers.
        /// </summary>
        protected virtual void Send(Socket sendSocket, string hl7Message, Encoding encoding)
        {
            using (MemoryStream mStream = new MemoryStream())
            {
                hl7Message = hl7Message ?? string.Empty;

                mStream.Write(BeginBytes, 0, BeginBytes.Length);

                var lines = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    var bytes = encoding.GetBytes(line);
                    mStream.Write(bytes, 0, bytes.Length);
                    if (i != lines.Length - 1)
                    {
                        mStream.Write(LineBytes, 0, LineBytes.Length);
                    }
                }


                mStream.Write(EndBytes, 0, EndBytes.Length);

                byte[] receivedBytes = mStream.ToArray();
                sendSocket.Send(receivedBytes);
            }
        }


        /// <summary>
        /// Reads the payload as EncodingString text, re-encodes it to UTF-8 and decodes it, then
        /// trims trailing spaces, CR and LF.
        /// </summary>
        protected virtual string ProcessReceivedMessage(Socket receiveSocket, byte[] buffer)
        {
            if (string.IsNullOrEmpty(this.EncodingString))
            {
                EncodingString = "GB18030";
            }

            byte[] convertedBuffer = Encoding.Convert(Encoding.GetEncoding(EncodingString), Encoding.UTF8, buffer);
            var message = Encoding.UTF8.GetString(convertedBuffer).TrimEnd(' ', '\r', '\n'); // remove empty tail

            return message;
        }

        /// <summary>
        /// A socket counts as closed when null, or when Poll (waiting up to 1000 microseconds)
        /// reports it readable yet no bytes are available.
        /// </summary>
        protected virtual bool SocketConnected(Socket socket)
        {
            if (socket == null)
            {
                return false;
            }

            var pollResult = socket.Poll(1000, SelectMode.SelectRead);

            var availableResult = (socket.Available == 0);

            if ((pollResult && availableResult))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// With SaveAsFile set, writes on a background task under path or the base directory, in
        /// hl7messages/inbound for server messages, else outbound, named by timestamp, messageType,
        /// header type and control ID; errors are only printed.
        /// </summary>
        protected virtual void SaveMessageToFile(string path, string hl7Message, MLLPMessageSource messageSource, MLLPMessageType messageType)
        {
            if (this.SaveAsFile)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var currentHL7Path = Path.Combine(path ?? AppDomain.CurrentDomain.BaseDirectory, "hl7messages", messageSource == MLLPMessageSource.Server ? "inbound" : "outbound");
                        if (!Directory.Exists(currentHL7Path))
                        {
                            Directory.CreateDirectory(currentHL7Path);
                        }

                        var hl7MessageHeader = HL7V2MessageHelper.GetMessageHeader(hl7Message);
                        File.WriteAllText(Path.Combine(currentHL7Path, $"{DateTime.Now:yyyyMMddHHmmssfff}.{messageType}.{hl7MessageHeader.MessageType}.{hl7MessageHeader.MessageControlID}.hl7"), hl7Message, Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex);
                    }
                });
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Releases nothing here; the server override calls it before unbinding.
        /// </summary>
        public virtual void Dispose()
        {
        }
        #endregion
    }
}
