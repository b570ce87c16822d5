using System;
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
            var host = new ServiceHost(service, httpBase, tcpBase);
            foreach (Type contract in typeof(Service).GetInterfaces().Where(i => i.IsDefined(typeof(ServiceContractAttribute), false)))
            {
                var attribute = (ServiceContractAttribute)contract.GetCustomAttributes(typeof(ServiceContractAttribute), false)[0];
                Binding binding = attribute.CallbackContract == null ? (Binding)CreateHttpBinding() : CreateTcpBinding();
                host.AddServiceEndpoint(contract, binding, contract.Name);
            }
            host.Open();
            return host;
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
