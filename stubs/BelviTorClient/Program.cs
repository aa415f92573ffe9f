// Stand-in for the scan client, another program that is not in this repository: it connects to the
// BelviTor ScanService, sends ScanFiles with the files named on its command line, prints each
// OnScan and OnScanFiles, copies a file on OnFileCopyRequest and can Cancel.
// Usage: BelviTorClient.exe [--id ID] [--cancel] file...
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BelviTor;
using TordaVo.Core.DTO;

namespace BelviTorClient
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    class Program : IScanServiceCallback
    {
        static readonly ManualResetEvent Done = new ManualResetEvent(false);
        static IScanServiceContract _service;

        static int Main(string[] args)
        {
            var list = args.ToList();
            string id = null;
            var i = list.IndexOf("--id");
            if (i >= 0)
            {
                id = list[i + 1];
                list.RemoveRange(i, 2);
            }
            var cancel = list.Remove("--cancel");
            var files = list.ToArray();

            var factory = new DuplexChannelFactory<IScanServiceContract>(new InstanceContext(new Program()),
                ScanServiceHelper.CreateBinding(), ScanServiceHelper.GetAddress(id));
            // The host's ready event is visible only inside its own process under Mono, so the
            // client retries until the endpoint answers.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    _service = factory.CreateChannel();
                    ((IClientChannel)_service).Open();
                    break;
                }
                catch (Exception ex) when (attempt < 30)
                {
                    Console.WriteLine("Waiting for the host: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }

            Console.WriteLine("ScanFiles: " + string.Join(", ", files));
            _service.ScanFiles(files, new ScanOptions[0]);
            if (cancel)
            {
                _service.Cancel(null);
                Console.WriteLine("Cancel sent");
            }
            // A cancelled batch sends no OnScanFiles, so the wait ends after a time there.
            var finished = Done.WaitOne(cancel ? TimeSpan.FromSeconds(10) : TimeSpan.FromMinutes(5));
            ((IClientChannel)_service).Abort();
            return finished || cancel ? 0 : 1;
        }

        public void OnScan(string filePath, string invoiceData, string invoiceType, string logMessage)
        {
            Console.WriteLine("OnScan {0}: {1}", filePath, invoiceType ?? "nothing recognized");
            Console.WriteLine(invoiceData ?? logMessage);
        }

        public bool OnFileCopyRequest(string filePath, string copyPath)
        {
            Console.WriteLine("OnFileCopyRequest {0} -> {1}", filePath, copyPath);
            try
            {
                File.Copy(filePath, copyPath, true);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        public void OnFileCopyRequestOneWay(string filePath, string copyPath)
        {
            _service.FileCopied(copyPath, OnFileCopyRequest(filePath, copyPath));
        }

        public void OnScanFiles()
        {
            Console.WriteLine("OnScanFiles");
            Done.Set();
        }
    }
}
