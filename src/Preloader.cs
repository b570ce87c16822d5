/*
 * Warms up the service during process preload by asking WCF hosting to activate it at a fixed
 * path, waiting one second before each attempt, for up to ten attempts.
 */
using System;
using System.Web.Hosting;
using System.ServiceModel;

namespace CcaAPI
{
    public class Preloader : IProcessHostPreloadClient
    {
        public void Preload(string[] parameters/*ignored in this scenario*/)
        {
            bool serviceAlive = false;
            int numTries = 0;
            while (!serviceAlive && numTries < 10)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    ServiceHostingEnvironment.EnsureServiceAvailable("/CcaAPI/CcaAPI.Service.svc");
                    serviceAlive = true;
                }
                catch (Exception e)
                {
                    // Only these three failures count as a retry; any other exception leaves
                    // Preload at once.
                    if (e is EndpointNotFoundException || e is ServiceActivationException || e is ArgumentException)
                        numTries++;
                    else
                        throw;
                }
            }
        }
    }
}
