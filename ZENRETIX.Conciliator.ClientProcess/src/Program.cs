/*
 * Entry point of the client process: it reads eight positional arguments into a TargetEntry,
 * starts a WCF host and, if the target passes the IsAuth check, runs a plain forwarder. When SSL
 * is requested it also runs an SSL forwarder beside it. The main thread then polls the forwarders
 * every five seconds and returns once either one stops. Any parsing or startup exception is logged
 * and the process ends.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.ClientService
{
    public class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Any other argument count makes Main return at once with nothing logged.
                if (args.Length == 8)
                {
                    string strDescription = args[0];
                    string strSourceIP = args[1];
                    string strSourcePort = args[2];
                    string strTargetIP = args[3];
                    string strTargetPort = args[4];
                    string strTargetSsl = args[5];
                    string strHostID = args[6];
                    string strSourceSSLPort = args[7];

                    // The same Hashtable instance is handed to both forwarders, so whatever one
                    // stores in it the other sees.
                    Hashtable macList = new Hashtable();

                    TargetEntry newTarget = new TargetEntry();
                    newTarget.Description = strDescription;
                    newTarget.HostID = strHostID;
                    newTarget.SourceIP = strSourceIP;
                    // int.Parse and bool.Parse throw on malformed text such as "8080x" or "yes";
                    // the exception lands in the outer catch and the process ends after logging
                    // it.
                    newTarget.SourcePort = int.Parse(strSourcePort);
                    newTarget.TargetIP = strTargetIP;
                    newTarget.TargetPort = int.Parse(strTargetPort);
                    newTarget.TargetSSL = bool.Parse(strTargetSsl);
                    newTarget.SourceSSLPort = int.Parse(strSourceSSLPort);

                    WCFClient clientWCF = new WCFClient();
                    clientWCF.TargetEntry = newTarget;

                    // The host is started before the IsAuth check, and IsAuth returning false ends
                    // Main without starting any forwarder.
                    clientWCF.StartHost();

                    if (clientWCF.IsAuth(newTarget))
                    {
                        Forward cForward = new Forward(newTarget, macList, clientWCF);
                        cForward.Start();

                        SSLForward cSSLForward = null;

                        if (newTarget.TargetSSL)
                        {
                            cSSLForward = new SSLForward(newTarget, macList);
                            cSSLForward.Start();
                        }

                        // With a 5000 ms sleep, a stopped forwarder is noticed up to five seconds
                        // late; with SSL off, only the plain forwarder is checked.
                        while (true)
                        {
                            Thread.Sleep(5000);

                            if(cForward.IsRunning() == false)
                                break;

                            if (cSSLForward != null && cSSLForward.IsRunning() == false)
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                               Assembly.GetExecutingAssembly().ManifestModule.Name,
                               MethodBase.GetCurrentMethod().DeclaringType.Name,
                               MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
    }
}
