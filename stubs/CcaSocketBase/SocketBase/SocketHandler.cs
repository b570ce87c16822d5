// Stand-in for the maker's ContactCenter socket library: the TCP connection to the CCA server (frame format in stubs/README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ContactCenter.Enums;

namespace ContactCenter.SocketBase
{
    public enum CommandType
    {
        SendAndReceive,
        WaitBinaryObject,
        DatabaseOperation
    }

    public class SocketHandler
    {
        private class Pending
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public ResultCode Code = ResultCode.NoConnection;
            public string[] Fields;
            public byte[] Payload;
        }

        private readonly string _host;
        private readonly int _port;
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<long, Pending> _pending = new ConcurrentDictionary<long, Pending>();
        private readonly BlockingCollection<SocketRequest> _pushed = new BlockingCollection<SocketRequest>();
        private TcpClient _client;
        private Stream _stream;

        public SocketHandler(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public string ServiceToken { get; set; }

        public bool Connected => _client?.Connected == true;

        public bool Connect()
        {
            lock (_writeLock)
            {
                if (Connected)
                    return true;
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(_host, _port);
                    client.NoDelay = true;
                    _client = client;
                    _stream = client.GetStream();
                }
                catch (Exception)
                {
                    client.Close();
                    return false;
                }
                Thread reader = new Thread(() => ReadLoop(client, new BufferedStream(client.GetStream()))) { IsBackground = true, Name = "CcaSocketReader" };
                reader.Start();
                return true;
            }
        }

        /// <summary>
        /// Closes client if it is still the connection (the connection when null) and ends every wait for an answer.
        /// </summary>
        private void Disconnect(TcpClient client)
        {
            lock (_writeLock)
            {
                if (client == null || _client == client)
                {
                    _client?.Close();
                    _client = null;
                    _stream = null;
                }
            }
            foreach (long id in _pending.Keys)
                if (_pending.TryRemove(id, out Pending p))
                    p.Done.Set();
        }

        /// <summary>
        /// Sends the request with data (or req.Bytes) as payload and waits for the answer with the same Id;
        /// a timeout of zero or less, or WaitFor, waits until the answer comes or the connection drops.
        /// </summary>
        public ResultCode Send(SocketRequest req, int timeoutMs, byte[] data)
        {
            if (!Connected)
                return ResultCode.NoConnection;
            Pending p = new Pending();
            _pending[req.Id] = p;
            List<string> fields = new List<string> { req.Id.ToString(), req.Name, ((int)req.CommandType).ToString() };
            fields.AddRange(req.Args ?? new string[0]);
            try
            {
                WriteFrame(fields, data ?? req.Bytes);
            }
            catch (Exception)
            {
                _pending.TryRemove(req.Id, out p);
                Disconnect(null);
                return ResultCode.NoConnection;
            }
            if (!p.Done.Wait(timeoutMs <= 0 || req.WaitFor ? Timeout.Infinite : timeoutMs))
            {
                _pending.TryRemove(req.Id, out p);
                return ResultCode.Timeout;
            }
            if (p.Fields != null)
            {
                req.Answer = SocketRequest.PadAnswer(p.Fields);
                req.Bytes = p.Payload;
            }
            return p.Code;
        }

        /// <summary>Takes the next message the server pushed unasked (Id 0, Answer[0] its name).</summary>
        public bool TryTakePushed(out SocketRequest msg, int timeoutMs)
        {
            return _pushed.TryTake(out msg, timeoutMs);
        }

        private void WriteFrame(List<string> fields, byte[] payload)
        {
            int len = payload == null ? 0 : payload.Length;
            fields.Insert(3, len.ToString());
            byte[] line = Frame.EncodeLine(fields);
            lock (_writeLock)
            {
                if (_stream == null)
                    throw new IOException("not connected");
                _stream.Write(line, 0, line.Length);
                if (len > 0)
                    _stream.Write(payload, 0, len);
                _stream.Flush();
            }
        }

        private void ReadLoop(TcpClient client, Stream stream)
        {
            try
            {
                while (true)
                {
                    List<string> f = Frame.ReadLine(stream);
                    if (f == null || f.Count < 4)
                        break;
                    long id = long.Parse(f[0]);
                    int len = int.Parse(f[3]);
                    byte[] payload = Frame.ReadPayload(stream, len);
                    f.RemoveAt(3);
                    string[] fields = new string[f.Count - 2];
                    fields[0] = f[1];
                    f.CopyTo(3, fields, 1, f.Count - 3);
                    if (id == 0)
                    {
                        _pushed.Add(new SocketRequest(f[1]) { Id = 0, Answer = SocketRequest.PadAnswer(fields), Bytes = payload });
                    }
                    else if (_pending.TryRemove(id, out Pending p))
                    {
                        p.Code = ResultCodeEnum.Parse(f[2]);
                        p.Fields = fields;
                        p.Payload = payload;
                        p.Done.Set();
                    }
                }
            }
            catch (Exception)
            {
            }
            Disconnect(client);
        }
    }

    /// <summary>
    /// The frame format shared by the socket handler and the CCA server stand-in.
    /// </summary>
    public static class Frame
    {
        public static byte[] EncodeLine(List<string> fields)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                    sb.Append('\t');
                foreach (char c in fields[i] ?? "")
                {
                    switch (c)
                    {
                        case '\\': sb.Append("\\\\"); break;
                        case '\t': sb.Append("\\t"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        default: sb.Append(c); break;
                    }
                }
            }
            sb.Append('\n');
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public static byte[] ReadPayload(Stream stream, int len)
        {
            if (len <= 0)
                return null;
            byte[] payload = new byte[len];
            for (int read = 0, n; read < len; read += n)
                if ((n = stream.Read(payload, read, len - read)) <= 0)
                    throw new EndOfStreamException();
            return payload;
        }

        public static List<string> ReadLine(Stream stream)
        {
            List<string> fields = new List<string>();
            List<byte> cur = new List<byte>();
            bool esc = false;
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return null;
                if (esc)
                {
                    cur.Add((byte)(b == 't' ? '\t' : b == 'n' ? '\n' : b == 'r' ? '\r' : b));
                    esc = false;
                }
                else if (b == '\\')
                    esc = true;
                else if (b == '\t' || b == '\n')
                {
                    fields.Add(Encoding.UTF8.GetString(cur.ToArray()));
                    cur.Clear();
                    if (b == '\n')
                        return fields;
                }
                else
                    cur.Add((byte)b);
            }
        }
    }
}
