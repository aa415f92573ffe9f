using System;
using System.Configuration;
using System.Threading;
using System.Web.Http;
using System.Web.Http.SelfHost;
using TelbeNix;

namespace IxvaLia
{
    /// <summary>
    /// Serves the API at the address given as first argument, else at appSetting BaseAddress, until
    /// the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.MessageHandlers.Add(new SignInHandler());
        }

        /// <summary>
        /// Mono's channel listener can lose the result of the first accept when it completes at once, which faults
        /// OpenAsync with a NullReferenceException; such an open is tried again with a new server.
        /// </summary>
        private static HttpSelfHostServer Open(string address)
        {
            for (var attempt = 1; ; attempt++)
            {
                var config = new HttpSelfHostConfiguration(address);
                // Under Mono each pending receive holds a pool thread: the default lets calls and downloads stall.
                config.MaxConcurrentRequests = 4;
                Register(config);
                var server = new HttpSelfHostServer(config);
                try
                {
                    server.OpenAsync().Wait();
                    return server;
                }
                catch (AggregateException e) when (attempt < 10 && e.InnerException is NullReferenceException)
                {
                    server.CloseAsync().Wait();
                    server.Dispose();
                }
            }
        }

        public static void Main(string[] args)
        {
            var logger = new NLogger("IxvaLia");
            var address = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["BaseAddress"];
            using (Open(address))
            {
                logger.LogInfo("IxvaLia listening on {0}", address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
