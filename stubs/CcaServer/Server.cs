// Stand-in for the CCA server: answers the service's commands from its state in memory, seeded from data/data.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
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

            public string Arg(int i) => i < Args.Length ? Args[i] : "";
        }

        public class Answer
        {
            public int Code;
            public string[] Fields;
            public byte[] Payload;
        }

        private readonly Dictionary<string, Func<Request, Answer>> _handlers = new Dictionary<string, Func<Request, Answer>>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        [ThreadStatic]
        private static List<Tuple<string, byte[], string[]>> _pushesAfterAnswer;
        private TcpListener _listener;

        /// <summary>data.xml as loaded, changed in memory by the commands.</summary>
        public XElement Data { get; }

        /// <summary>The folder of data.xml and the files it names.</summary>
        public string DataFolder { get; }

        /// <summary>Taken while a command runs.</summary>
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

        private void Handle(string name, Func<Request, Answer> handler) => _handlers[name] = handler;

        /// <summary>A command whose first argument is a token: the handler gets the token's Agent; an invalid token is refused.</summary>
        private void HandleAgent(string name, Func<Request, XElement, Answer> handler, ResultCode invalid = ResultCode.InvalidToken) =>
            Handle(name, r => SessionAgent(r.Arg(0)) is XElement agent ? handler(r, agent) : Fail(invalid));

        public static Answer Ok(params string[] fields) => Fail(ResultCode.OK, fields);

        /// <summary>Answers code, in Answer[1] too, and the fields after it.</summary>
        public static Answer Fail(ResultCode code, params string[] fields) => new Answer { Code = (int)code, Fields = new[] { ((int)code).ToString() }.Concat(fields).ToArray() };

        private static Answer NotFound => Fail(ResultCode.ObjectNotFound);

        private static Answer NoRight => Fail(ResultCode.WebServiceAccessNoRightToCommand);

        private static Answer Bytes(byte[] payload, params string[] fields) => new Answer { Fields = new[] { "0" }.Concat(fields).ToArray(), Payload = payload };

        private static Answer Done(Action action)
        {
            action();
            return Ok();
        }

        /// <summary>A child element's value, else the attribute's.</summary>
        private static string V(XElement e, string name) => (string)e?.Element(name) ?? (string)e?.Attribute(name);

        private static XElement ById(IEnumerable<XElement> items, string id) => items.FirstOrDefault(e => V(e, "Id") == id);

        private static string[] Split(string list) => list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The key and value of each line of a PropertyList text.</summary>
        private static IEnumerable<string[]> Properties(string text) => Regex.Matches(text, @"^((?:[^\\=\n]|\\.)*)=(.*)$", RegexOptions.Multiline).Cast<Match>()
            .Select(m => new[] { Regex.Unescape(m.Groups[1].Value), Regex.Unescape(m.Groups[2].Value) });

        /// <summary>The general option (RestrictionManagement.Allow...) of the agent's Restriction.</summary>
        private bool Allowed(XElement agent, string option) => (bool?)FindObject("Restriction", V(agent, "RestrictionId"))?.Element("RestrictionManagement")?.Element("Allow" + option) == true;

        /// <summary>Database settings: the attributes named of e and its Password RSA-encrypted with the public key, base64.</summary>
        private static string DatabaseSettings(string root, XElement e, string key, bool oaep, params string[] names)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(key);
                return new XElement(root, names.Select(n => new XElement(n, V(e, n))),
                    new XElement("EncryptedPassword", Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(V(e, "Password")), oaep)))).ToString();
            }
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
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        /// <summary>Sends a message unasked (frame Id 0) to every service; inside a command right after its answer.</summary>
        public void Push(string name, byte[] payload, params string[] fields)
        {
            if (_pushesAfterAnswer != null)
            {
                _pushesAfterAnswer.Add(Tuple.Create(name, payload, fields));
                return;
            }
            TcpClient[] clients;
            lock (_clients)
                clients = _clients.ToArray();
            foreach (TcpClient client in clients)
                Write(client, 0, name, 0, fields, payload);
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "CcaServerClient" }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            Stream stream = new BufferedStream(client.GetStream());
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
            client.Close();
        }

        private static void Write(TcpClient client, long id, string name, int code, string[] fields, byte[] payload)
        {
            int len = payload == null ? 0 : payload.Length;
            List<string> line = new List<string> { id.ToString(), name, code.ToString(), len.ToString() };
            line.AddRange(fields);
            byte[] bytes = Frame.EncodeLine(line);
            try
            {
                lock (client)
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    if (len > 0)
                        client.GetStream().Write(payload, 0, len);
                }
            }
            catch (Exception)
            {
                client.Close();
            }
        }
    }
}
