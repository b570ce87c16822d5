// Stand-in for the CCA server: its console start; the server itself is Server.cs.
using System;
using System.IO;
using System.Threading;

namespace CcaServer
{
    public static class Program
    {
        /// <summary>CcaServer PORT [DATAFILE]: serves on 127.0.0.1:PORT until stopped.</summary>
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "data.xml");
            int port = new Server(dataFile).Start(int.Parse(args[0]));
            Console.WriteLine("CCA server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
