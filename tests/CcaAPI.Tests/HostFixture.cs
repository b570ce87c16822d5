/*
 * Builds one shared environment for the test collection. It starts a CCA server from
 * data/data.xml, creates a Service that dials the port Start(0) returns using a fresh temp file
 * cache folder, and opens a WCF host on HTTP and net.tcp loopback bases. The constructor waits
 * until GetServiceId answers before any test runs, and Dispose aborts the host and stops the
 * server. HostTests gives each test an HTTP channel and its own login token. Callback queues
 * duplex notifications as strings that tests pull with Next or Drain, and reflection helpers
 * expose the service's in-memory object lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using Xunit;

namespace CcaAPI.Tests
{
    /// <summary>
    /// The CCA server stand-in on a free loopback port and the service behind the host's endpoints, as the start does it.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public readonly global::CcaServer.Server CcaServer;
        public readonly Service Service;
        public readonly ServiceHost Host;
        public readonly Uri HttpBase;
        public readonly Uri TcpBase;
        /// <summary>
        /// Each fixture instance gets its own GUID-named folder under the temp path, so separate
        /// runs do not share cached files.
        /// </summary>
        public readonly string FileCacheFolder = Path.Combine(Path.GetTempPath(), "CcaAPI.Tests." + Guid.NewGuid().ToString("N"));

        public HostFixture()
        {
            // Mono's WCF listener and duplex loops each block a pool thread; under CPU load the pool grows too slowly.
            ThreadPool.SetMinThreads(100, 100);
            CcaServer = NewServer();
            // The server must be started before the service is built, because the port that Start
            // returns is the one the service connects to.
            Service = NewService(CcaServer.Start(0), FileCacheFolder);
            HttpBase = new Uri("http://127.0.0.1:" + FreePort() + "/CcaAPI/");
            // FreePort(10) finds ten consecutive ports that were all free when probed; only the
            // first of them appears in the TCP base address.
            TcpBase = new Uri("net.tcp://127.0.0.1:" + FreePort(10) + "/CcaAPI/");
            Host = global::CcaAPI.Host.Program.Open(Service, HttpBase, TcpBase);
            var client = Http<IService_V1>();
            // Waits up to 10 s, polling every 50 ms, until the host answers with a non-empty
            // service id, so tests do not begin before the endpoints respond.
            HostTests.Poll(() => !string.IsNullOrEmpty(client.GetServiceId()), 10000);
        }

        public static global::CcaServer.Server NewServer() => new global::CcaServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "data.xml"));

        public static Service NewService(int serverPort, string fileCacheFolder) => new Service(new Helpers.ServiceConfiguration { CcaServerHost = "127.0.0.1", CcaServerPort = serverPort, ServiceAgentId = 1, ServicePassword = "service", ServiceModule = "CcaAPI", FileCacheFolder = fileCacheFolder });

        /// <summary>The first of count free loopback ports in a row.</summary>
        public static int FreePort(int count = 1)
        {
            // The search starts at a random port from 20000 to 39999 and steps by count, so each
            // try probes a fresh block. The loop has no exit other than the return on success.
            for (int port = 20000 + new Random().Next(20000); ; port += count)
            {
                var listeners = new List<TcpListener>();
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        listeners.Add(new TcpListener(IPAddress.Loopback, port + i));
                        // Start throws SocketException when a port is in use; the catch then lets
                        // the loop try the next block.
                        listeners[i].Start();
                    }
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    // The finally runs on both success and failure and stops every listener
                    // started so far, which frees the ports again for the host.
                    listeners.ForEach(l => l.Stop());
                }
            }
        }

        /// <summary>
        /// Reads a private instance field by name. GetField returns null for an unknown name, so a
        /// misspelt name ends in a NullReferenceException.
        /// </summary>
        public static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public List<MemoryObject> MemoryObjects => (List<MemoryObject>)Field(Service, "_objects");

        /// <summary>
        /// Single throws unless exactly one memory entry has ObjectType T; its objects are then
        /// cast to T.
        /// </summary>
        public IEnumerable<T> Memory<T>() => MemoryObjects.Single(m => m.ObjectType == typeof(T)).Objects.Cast<T>();

        private EndpointAddress Address<T>() => new EndpointAddress(global::CcaAPI.Host.Program.Address(HttpBase, TcpBase, typeof(T)));

        public T Http<T>()
        {
            // The message size and reader quotas are raised to their limits so that large file
            // payloads and object lists fit within a single message.
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max };
            return new ChannelFactory<T>(binding, Address<T>()).CreateChannel();
        }

        public T Duplex<T>(object callback)
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max };
            // The callback object is wrapped in an InstanceContext and receives the service's
            // duplex notifications over net.tcp without security.
            return new DuplexChannelFactory<T>(new InstanceContext(callback), binding, Address<T>()).CreateChannel();
        }

        /// <summary>Signs a seeded user in (password = user name) and returns the session token.</summary>
        public string LogIn(string userName = "super", string module = "Supervisor")
        {
            string token = null;
            long remaining = 0;
            ContactCenter.Models.CcaObject.Agent agent = null;
            // The ref arguments receive the token, a remaining value and the agent, but only the
            // token is returned. A non-OK result code fails the calling test.
            Assert.Equal(ResultCode.OK, Http<IService_V1>().UserLogIn(userName, userName, module, ref token, ref remaining, ref agent));
            return token;
        }

        public void Dispose()
        {
            // Abort tears the host down without waiting for open channels to close, and the server
            // is stopped after that.
            Host.Abort();
            CcaServer.Stop();
        }
    }

    /// <summary>
    /// xUnit builds a single HostFixture for every class in the "host" collection and does not run
    /// those classes in parallel.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    [Collection("host")]
    public abstract class HostTests
    {
        protected readonly HostFixture _host;
        protected readonly IService_V1 _api;
        protected readonly string _token;

        protected HostTests(HostFixture host)
        {
            _host = host;
            _api = host.Http<IService_V1>();
            // xUnit creates a new instance for each test, so every test logs in again and gets its
            // own session token for the default user.
            _token = host.LogIn();
        }

        protected static void Ok(ResultCode code) => Assert.Equal(ResultCode.OK, code);

        /// <summary>Asks done every 50 ms until it is true or ms have passed; tells whether it became true.</summary>
        public static bool Poll(Func<bool> done, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            // done is asked once before any sleep, so a condition that is already true returns at
            // once. The timeout is checked only after a false answer.
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Turns tuples into key/value filters; for example, Pairs(("Running", "true")) yields one
        /// pair with Key "Running" and Value "true".
        /// </summary>
        protected static List<CcaKeyValuePair<TKey, TValue>> Pairs<TKey, TValue>(params (TKey, TValue)[] pairs) => pairs.Select(p => new CcaKeyValuePair<TKey, TValue> { Key = p.Item1, Value = p.Item2 }).ToList();

        protected byte[] Download(string dataToken)
        {
            byte[] bytes = null;
            // Retries DownloadFile for up to 5 s until it returns true and asserts that it did;
            // bytes keeps what the successful call wrote.
            Assert.True(Poll(() => _api.DownloadFile(_token, dataToken, ref bytes)));
            return bytes;
        }
    }

    /// <summary>Collects object, quota and call notifications as "subscription data" lines.</summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Callback : ICcaObjectsCallback, ICcaAPICallback
    {
        private readonly BlockingCollection<string> _got = new BlockingCollection<string>();

        public void NotifyObjectChanges(long u, string c, string sub, string changes) => _got.Add(sub + " " + changes);

        public void NotifyObjectEvent(string c, string sub, CcaObjectType t, long id, string name, string data) => _got.Add(sub + " " + id + " " + name);

        /// <summary>
        /// Records the call id, or -1 when the call object carries a different id than the event,
        /// so a test can spot the mismatch in the line.
        /// </summary>
        public void NotifyCallEvent(string c, string sub, long callId, long agentId, Enums.CallEvent e, DateTime time, StatLiveCall call) => _got.Add(sub + " " + (call.CallId == callId ? callId : -1));

        /// <summary>
        /// Waits up to ms for the next line and returns null on timeout.
        /// </summary>
        public string Next(int ms = 5000) => _got.TryTake(out string s, ms) ? s : null;

        /// <summary>
        /// Keeps taking lines until none arrives within ms. The tests use it to clear lines left
        /// over from subscribing before they act.
        /// </summary>
        public List<string> Drain(int ms = 500)
        {
            var all = new List<string>();
            for (string s; (s = Next(ms)) != null; )
                all.Add(s);
            return all;
        }
    }
}
