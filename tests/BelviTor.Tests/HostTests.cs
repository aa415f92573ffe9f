using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using TordaVo.Core.DTO;
using Xunit;

namespace BelviTor.Tests
{
    /// <summary>
    /// Starts BelviTor.exe as a per-client host (an id and this process as its parent) and scans
    /// through a duplex client, as the scan client does.
    /// </summary>
    public class HostTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "belvitor-" + Guid.NewGuid().ToString("N"));
        Process _host;

        public HostTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            if (_host != null && !_host.HasExited)
            {
                _host.Kill();
            }
            Directory.Delete(_dir, true);
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        class Callback : IScanServiceCallback
        {
            public readonly BlockingCollection<string[]> Scans = new BlockingCollection<string[]>();
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
            public IScanServiceContract Service;
            public string CopyFrom;

            public void OnScan(string filePath, string invoiceData, string invoiceType, string logMessage)
            {
                Scans.Add(new[] { filePath, invoiceData, invoiceType, logMessage });
            }

            public bool OnFileCopyRequest(string filePath, string copyPath)
            {
                File.Copy(CopyFrom, copyPath);
                return true;
            }

            public void OnFileCopyRequestOneWay(string filePath, string copyPath)
            {
                Service.FileCopied(copyPath, OnFileCopyRequest(filePath, copyPath));
            }

            public void OnScanFiles()
            {
                Finished.Set();
            }
        }

        IScanServiceContract Connect(int port, Callback callback)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelviTor.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" test " + Process.GetCurrentProcess().Id) { UseShellExecute = false };
            start.EnvironmentVariables["BELVITOR_PORT"] = port.ToString();
            _host = Process.Start(start);

            var factory = new DuplexChannelFactory<IScanServiceContract>(new InstanceContext(callback), ScanServiceHelper.CreateBinding(), "net.tcp://localhost:" + port + "/BelviTor/test");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    callback.Service = factory.CreateChannel();
                    ((IClientChannel)callback.Service).Open(TimeSpan.FromSeconds(5));
                    return callback.Service;
                }
                catch (Exception) when (attempt < 30)
                {
                    Thread.Sleep(500);
                }
            }
        }

        string[] NextScan(Callback callback)
        {
            Assert.True(callback.Scans.TryTake(out var scan, TimeSpan.FromSeconds(60)), "no OnScan");
            return scan;
        }

        [Fact]
        public void ScanFiles_SendsEachInvoiceThenOnScanFiles_AndTheHostEndsWithTheSession()
        {
            var png = QrBills.WritePng(Path.Combine(_dir, "bill.png"));
            var pdf = QrBills.WritePdf(Path.Combine(_dir, "bill.pdf"));
            var blank = QrBills.WriteBlankPng(Path.Combine(_dir, "blank.png"));
            var slip = QrBills.WriteSlipPng(Path.Combine(_dir, "slip.png"));
            var elsewhere = Path.Combine(_dir, "missing", "bill.png");
            var callback = new Callback { CopyFrom = png };
            var service = Connect(45091, callback);

            service.ScanFiles(new[] { png, pdf, blank, slip, elsewhere }, new ScanOptions[0]);

            var scans = Enumerable.Range(0, 5).Select(_ => NextScan(callback)).ToDictionary(s => s[0]);
            foreach (var file in new[] { png, pdf, elsewhere })
            {
                Assert.Equal("QrBill", scans[file][2]);
                var invoice = new ObbenixObjectSerializer().Deserialize<Invoice>(scans[file][1]);
                Assert.Equal(QrBills.Iban, invoice.Iban);
                Assert.Equal(1949.75m, invoice.Amount);
                Assert.Equal("CHF", invoice.Currency);
                Assert.Equal(QrBills.Reference, invoice.Reference);
                Assert.Equal("Rorschach", invoice.Debtor.Town);
            }
            Assert.Equal("Payslip", scans[slip][2]);
            var payslip = new ObbenixObjectSerializer().Deserialize<Invoice>(scans[slip][1]);
            Assert.Equal("01-162-8", payslip.Account);
            Assert.Equal(3949.75m, payslip.Amount);
            Assert.Null(scans[blank][1]);
            Assert.Null(scans[blank][2]);
            Assert.Contains("No QR code found", scans[blank][3]);
            Assert.True(callback.Finished.Wait(TimeSpan.FromSeconds(10)), "no OnScanFiles");

            ((IClientChannel)service).Abort();
            Assert.True(_host.WaitForExit(20000), "the host did not end with its last session");
        }

        [Fact]
        public void Cancel_EndsTheBatch_AndTheNextBatchRuns()
        {
            // More files than the host runs at once, so some are still waiting when Cancel comes.
            var pdfs = Enumerable.Range(0, 2 * Environment.ProcessorCount + 8).Select(i => QrBills.WritePdf(Path.Combine(_dir, i + ".pdf"))).ToArray();
            var callback = new Callback();
            var service = Connect(45092, callback);

            service.ScanFiles(pdfs, new ScanOptions[0]);
            // The first result shows the batch has begun: a Cancel that came before it would
            // cancel nothing.
            NextScan(callback);
            service.Cancel(null);

            var scans = pdfs.Skip(1).Select(_ => NextScan(callback)).ToArray();
            var cancelled = scans.Where(s => s[1] == null).ToArray();
            Assert.NotEmpty(cancelled);
            Assert.All(cancelled, s => Assert.Contains("cancel", s[3]));

            Thread.Sleep(1000);
            callback.Finished.Reset();
            service.ScanFiles(new[] { pdfs[0] }, new ScanOptions[0]);
            Assert.Equal("QrBill", NextScan(callback)[2]);
            Assert.True(callback.Finished.Wait(TimeSpan.FromSeconds(10)), "no OnScanFiles after the next batch");
            ((IClientChannel)service).Abort();
        }

        [Fact]
        public void SessionsBeginningAndEndingTogether_AreCountedToZero()
        {
            Utils.AutoExit = false;
            var sessions = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                for (int i = 0; i < 200000; i++)
                {
                    Utils.Begin();
                }
                for (int i = 0; i < 200000; i++)
                {
                    Utils.End();
                }
            })).ToArray();
            Array.ForEach(sessions, t => t.Start());
            Array.ForEach(sessions, t => t.Join());
            Assert.Equal(0, typeof(Utils).GetField("_counter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
    }
}
