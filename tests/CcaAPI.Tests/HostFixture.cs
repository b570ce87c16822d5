using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using CcaAPI.Interfaces;
using ContactCenter.Enums;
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
        public readonly string FileCacheFolder = Path.Combine(Path.GetTempPath(), "CcaAPI.Tests." + Guid.NewGuid().ToString("N"));

        public HostFixture()
        {
            CcaServer = new global::CcaServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "data.xml"));
            int serverPort = CcaServer.Start(0);
            Service = new Service(new Helpers.ServiceConfiguration { CcaServerHost = "127.0.0.1", CcaServerPort = serverPort, ServiceAgentId = 1, ServicePassword = "service", ServiceModule = "CcaAPI", FileCacheFolder = FileCacheFolder });
            HttpBase = new Uri("http://127.0.0.1:" + FreePort() + "/CcaAPI/");
            TcpBase = new Uri("net.tcp://127.0.0.1:" + FreePort(10) + "/CcaAPI/");
            Host = global::CcaAPI.Host.Program.Open(Service, HttpBase, TcpBase);
            IService_V1 client = Http<IService_V1>();
            for (int i = 0; i < 100 && string.IsNullOrEmpty(client.GetServiceId()); i++)
                Thread.Sleep(100);
        }

        /// <summary>The first of count free loopback ports in a row.</summary>
        public static int FreePort(int count = 1)
        {
            for (int port = 20000 + new Random().Next(20000); ; port += count)
            {
                var listeners = new System.Collections.Generic.List<TcpListener>();
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        listeners.Add(new TcpListener(IPAddress.Loopback, port + i));
                        listeners[i].Start();
                    }
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listeners.ForEach(l => l.Stop());
                }
            }
        }

        /// <summary>A client of a plain contract over BasicHttpBinding, as a WCF client calls the host.</summary>
        public T Http<T>()
        {
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max };
            return new ChannelFactory<T>(binding, new EndpointAddress(global::CcaAPI.Host.Program.Address(HttpBase, TcpBase, typeof(T)))).CreateChannel();
        }

        /// <summary>A client of a duplex contract over NetTcpBinding with the given callback object.</summary>
        public T Duplex<T>(object callback)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max };
            return new DuplexChannelFactory<T>(new InstanceContext(callback), binding, new EndpointAddress(global::CcaAPI.Host.Program.Address(HttpBase, TcpBase, typeof(T)))).CreateChannel();
        }

        /// <summary>Signs a seeded user in and returns the session token.</summary>
        public string LogIn(string userName, string password, string module = "Supervisor")
        {
            string token = null;
            long remaining = 0;
            ContactCenter.Models.CcaObject.Agent agent = null;
            Assert.Equal(ResultCode.OK, Http<IService_V1>().UserLogIn(userName, password, module, ref token, ref remaining, ref agent));
            return token;
        }

        public void Dispose()
        {
            Host.Abort();
            CcaServer.Stop();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
