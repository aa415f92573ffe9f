// Stand-in for the Conciliator DMZ broker (service Conciliator.DMZBroker), a server outside this repository.
// Starts the broker on the address of its config and serves until the process is ended.
using System;
using System.Configuration;
using System.Threading;

namespace ZENRETIX.Conciliator.DMZBroker
{
    static class Program
    {
        static void Main()
        {
            string forwarderHost = ConfigurationManager.AppSettings["WCFForwarderHost"];
            string brokerHost = ConfigurationManager.AppSettings["WCFForwarderBrokerHost"];
            string updaterHost = ConfigurationManager.AppSettings["WCFHostUpdaterHost"];
            DMZBroker broker = new DMZBroker(ConfigurationManager.AppSettings["AuthFile"], ConfigurationManager.AppSettings["UpdateFolder"]);
            broker.Start(forwarderHost, brokerHost, updaterHost);
            Console.WriteLine("DMZ broker: net.tcp://" + forwarderHost + "/WCFForwarder, net.tcp://" + brokerHost
                + "/WCFForwarderBroker, net.tcp://" + updaterHost + "/WCFHostUpdater");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
