using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Obbenix.Core.Application.Services.CamtReports.Reports;
using ObbenixBCL;
using SelviRel;

namespace SelviRelExample
{
    /// <summary>
    /// From bank settings to the camt reports of a date range (through ReportRetriever), then one pain.001 upload.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SelviRelExample.exe <EBICS URL> <from yyyy-MM-dd> <until yyyy-MM-dd> <pain.001 file>");
                return 2;
            }
            var settings = new EBICSServerSettings { BankName = "Stand-in bank", URL = args[0], HostID = "STANDIN", PartnerID = "PARTNER1", UserID = "USER1" };
            var manager = (EBICSServerManager)settings.CreateManager();
            manager.Connect(settings, new PublicSettings());
            var hev = manager.GetHEVAsync().Result;
            Console.WriteLine("HEV: " + string.Join(", ", hev.VersionNumber.Select(v => v.ProtocolVersion + " " + v.Value)));
            Console.WriteLine("INI: {0}, HIA: {1}, HPB: {2}", manager.SendINIAsync().Result, manager.SendHIAAsync().Result, manager.SendHPBAsync().Result);

            var serialized = new CustomSerializer().Serialize(settings);
            var retriever = new ReportRetriever(new ConsoleLogger<ReportRetriever>());
            var reports = retriever.GetReports(serialized, DateTime.Parse(args[1]), DateTime.Parse(args[2]), CancellationToken.None).Result.ToList();
            Console.WriteLine("{0} reports:", reports.Count);
            foreach (var report in reports)
            {
                var ns = report.Document.Root.Name.Namespace;
                Console.WriteLine("  {0} {1}: {2} entries", report.GetType().Name,
                    report.Document.Descendants(ns + "MsgId").Select(e => e.Value).FirstOrDefault(), report.Document.Descendants(ns + "Ntry").Count());
            }

            var upload = new BCRequest();
            upload.RequestContent.Add(new BCContentFile { Name = Path.GetFileName(args[3]), Content = File.ReadAllText(args[3]) });
            Console.WriteLine("Upload of {0}: {1}", args[3], manager.SendFilesRequestAsync(upload).Result.CommandOK ? "accepted" : "refused");
            return 0;
        }

        private class ConsoleLogger<T> : ILogger<T>
        {
            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                    Console.WriteLine("  [{0}] {1}{2}", logLevel, formatter(state, exception), exception == null ? "" : ": " + exception);
            }
        }
    }
}
