// Stand-in for the CCA server (the real one commands telephony): answers the service's commands from its state in memory, seeded from data/data.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using ContactCenter.Enums;
using ContactCenter.SocketBase;

namespace CcaServer
{
    public partial class Server
    {
        public class Request
        {
            public long Id;
            public string Name;
            public string[] Args;
            public byte[] Payload;

            public string Arg(int i)
            {
                return i < Args.Length ? Args[i] : "";
            }
        }

        public class Answer
        {
            public int Code;
            public string[] Fields;
            public byte[] Payload;
        }

        private class Client
        {
            public TcpClient Tcp;
            public Stream Stream;
            public readonly object WriteLock = new object();
        }

        private readonly Dictionary<string, Func<Request, Answer>> _handlers = new Dictionary<string, Func<Request, Answer>>();
        private readonly List<Client> _clients = new List<Client>();
        [ThreadStatic]
        private static List<Tuple<string, byte[], string[]>> _pushesAfterAnswer;
        private TcpListener _listener;

        /// <summary>The server's whole state: data.xml as loaded, changed in memory by the commands.</summary>
        public XElement Data { get; }

        /// <summary>The folder of data.xml; files that the data names (task files, recordings, set-up files) lie beside it.</summary>
        public string DataFolder { get; }

        /// <summary>Taken while a command runs: the commands see and change the state one at a time.</summary>
        public readonly object Lock = new object();

        public Server(string dataFile)
        {
            DataFolder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            Data = XDocument.Load(dataFile).Root;
            RegisterSessions();
            RegisterObjects();
            RegisterSurveys();
            RegisterQuota();
            RegisterLists();
            RegisterCalls();
            RegisterReports();
        }

        partial void RegisterSessions();
        partial void RegisterObjects();
        partial void RegisterSurveys();
        partial void RegisterQuota();
        partial void RegisterLists();
        partial void RegisterCalls();
        partial void RegisterReports();

        private void Handle(string name, Func<Request, Answer> handler)
        {
            _handlers[name] = handler;
        }

        public static Answer Ok(params string[] fields)
        {
            return new Answer { Code = 0, Fields = new[] { "0" }.Concat(fields).ToArray() };
        }

        public static Answer Fail(ResultCode code)
        {
            return new Answer { Code = (int)code, Fields = new[] { ((int)code).ToString() } };
        }

        /// <summary>Listens on 127.0.0.1 at the port (0: any free one) and returns the port.</summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "CcaServerAccept" }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (Client client in _clients)
                    client.Tcp.Close();
                _clients.Clear();
            }
        }

        /// <summary>
        /// Sends a message unasked (frame Id 0) to every connected service; inside a command it goes out right after the command's answer.
        /// </summary>
        public void Push(string name, byte[] payload, params string[] fields)
        {
            if (_pushesAfterAnswer != null)
            {
                _pushesAfterAnswer.Add(Tuple.Create(name, payload, fields));
                return;
            }
            Client[] clients;
            lock (_clients)
                clients = _clients.ToArray();
            foreach (Client client in clients)
                Write(client, 0, name, 0, fields, payload);
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    Client client = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "CcaServerClient" }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve(Client client)
        {
            Stream stream = new BufferedStream(client.Tcp.GetStream());
            try
            {
                while (true)
                {
                    List<string> f = Frame.ReadLine(stream);
                    if (f == null || f.Count < 4)
                        break;
                    Request req = new Request { Id = long.Parse(f[0]), Name = f[1], Args = f.Skip(4).ToArray(), Payload = Frame.ReadPayload(stream, int.Parse(f[3])) };
                    _pushesAfterAnswer = new List<Tuple<string, byte[], string[]>>();
                    Answer answer;
                    try
                    {
                        lock (Lock)
                            answer = _handlers.TryGetValue(req.Name, out var handler) ? handler(req) : Fail(ResultCode.CommandError);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(req.Name + ": " + e);
                        answer = Fail(ResultCode.InvalidParameter);
                    }
                    List<Tuple<string, byte[], string[]>> pushes = _pushesAfterAnswer;
                    _pushesAfterAnswer = null;
                    Write(client, req.Id, req.Name, answer.Code, answer.Fields, answer.Payload);
                    foreach (var push in pushes)
                        Push(push.Item1, push.Item2, push.Item3);
                }
            }
            catch (Exception)
            {
            }
            lock (_clients)
                _clients.Remove(client);
            client.Tcp.Close();
        }

        private static void Write(Client client, long id, string name, int code, string[] fields, byte[] payload)
        {
            int len = payload == null ? 0 : payload.Length;
            List<string> line = new List<string> { id.ToString(), name, code.ToString(), len.ToString() };
            line.AddRange(fields);
            byte[] bytes = Frame.EncodeLine(line);
            try
            {
                lock (client.WriteLock)
                {
                    client.Stream.Write(bytes, 0, bytes.Length);
                    if (len > 0)
                        client.Stream.Write(payload, 0, len);
                    client.Stream.Flush();
                }
            }
            catch (Exception)
            {
                client.Tcp.Close();
            }
        }
    }
}
