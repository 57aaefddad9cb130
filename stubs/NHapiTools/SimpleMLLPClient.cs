// Stand-in for the NHapiTools package (not served): SimpleMLLPClient. It connects to an MLLP server over
// TCP, sends each HL7 v2 message framed as 0x0B <message> 0x1C 0x0D and returns the framed reply (the ACK).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NHapiTools.Base.Net
{
    public class SimpleMLLPClient : IDisposable
    {
        private const byte StartBlock = 0x0B;
        private const byte EndBlock = 0x1C;
        private const byte CarriageReturn = 0x0D;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Encoding _encoding;

        public SimpleMLLPClient(string hostname, int port)
            : this(hostname, port, Encoding.ASCII)
        {
        }

        public SimpleMLLPClient(string hostname, int port, Encoding encoding)
        {
            _encoding = encoding ?? Encoding.ASCII;
            _client = new TcpClient();
            _client.Connect(hostname, port);
            _stream = _client.GetStream();
        }

        /// <summary>Sends one message and waits for the reply; returns it without the MLLP framing.</summary>
        public string SendHL7Message(string message)
        {
            var body = _encoding.GetBytes(message ?? string.Empty);
            var frame = new byte[body.Length + 3];
            frame[0] = StartBlock;
            Buffer.BlockCopy(body, 0, frame, 1, body.Length);
            frame[frame.Length - 2] = EndBlock;
            frame[frame.Length - 1] = CarriageReturn;
            _stream.Write(frame, 0, frame.Length);
            _stream.Flush();
            return ReadReply();
        }

        private string ReadReply()
        {
            var reply = new MemoryStream();
            bool started = false;
            int previous = -1;
            while (true)
            {
                int b = _stream.ReadByte();
                if (b < 0)
                    throw new IOException("The MLLP connection was closed before the reply ended.");
                if (!started)
                {
                    started = b == StartBlock;
                    continue;
                }
                if (previous == EndBlock && b == CarriageReturn)
                    break;
                if (previous >= 0)
                    reply.WriteByte((byte)previous);
                previous = b;
            }
            return _encoding.GetString(reply.ToArray());
        }

        public void Disconnect()
        {
            _stream?.Dispose();
            _client?.Close();
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
