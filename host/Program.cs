using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace CcaAPI.Host
{
    /// <summary>
    /// Does IIS's part: hosts the real CcaAPI.Service, plain contracts over BasicHttpBinding, duplex ones over NetTcpBinding.
    /// </summary>
    public static class Program
    {
        public static ServiceHost Open(Service service, Uri httpBase, Uri tcpBase)
        {
            var host = new ServiceHost(service);
            foreach (Type contract in Contracts())
            {
                Binding binding = IsDuplex(contract) ? (Binding)CreateTcpBinding() : CreateHttpBinding();
                host.AddServiceEndpoint(contract, binding, Address(httpBase, tcpBase, contract));
            }
            host.Open();
            return host;
        }

        /// <summary>
        /// Where a contract is served: plain contracts under the HTTP base address; duplex ones under the net.tcp base address,
        /// each on its own port counted up from the base address's, since Mono opens one listener per net.tcp endpoint.
        /// </summary>
        public static Uri Address(Uri httpBase, Uri tcpBase, Type contract)
        {
            if (!IsDuplex(contract))
                return new Uri(httpBase, contract.Name);
            int index = Contracts().Where(IsDuplex).ToList().IndexOf(contract);
            return new UriBuilder(new Uri(tcpBase, contract.Name)) { Port = tcpBase.Port + index }.Uri;
        }

        /// <summary>Longer names first: Mono gives a request to the first endpoint whose address starts its path (/IService takes /IService_V1).</summary>
        private static IEnumerable<Type> Contracts()
        {
            return typeof(Service).GetInterfaces().Where(i => i.IsDefined(typeof(ServiceContractAttribute), false)).OrderByDescending(i => i.Name);
        }

        private static bool IsDuplex(Type contract)
        {
            return ((ServiceContractAttribute)contract.GetCustomAttributes(typeof(ServiceContractAttribute), false)[0]).CallbackContract != null;
        }

        private static BasicHttpBinding CreateHttpBinding()
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        private static NetTcpBinding CreateTcpBinding()
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        public static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            var settings = ConfigurationManager.AppSettings;
            ServiceHost host = Open(new Service(), new Uri(settings["HttpBaseAddress"]), new Uri(settings["TcpBaseAddress"]));
            foreach (var endpoint in host.Description.Endpoints)
                Console.WriteLine(endpoint.Address.Uri);
            new Preloader().Preload(null);
            Console.WriteLine("CcaAPI host running; Ctrl+C stops it.");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Close();
        }
    }
}
