/*
 * Runs ScanService as a Windows service over a duplex WCF endpoint that stays open until the
 * service stops. OnStart cancels any earlier host, makes a fresh cancellation source and calls
 * StartHost. StartHost opens the host on a thread-pool thread, sets a named event once it is
 * listening, and then waits for the token. OnStop goes through StopHost, which cancels and
 * discards the shared source. A host fault while running exits with 101, and a failed start exits
 * with 100.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace BelviTor
{
    internal class BelviTor : ServiceBase
    {
        private EventWaitHandle _eventHandle;
        private bool _isRunning;
        private CancellationTokenSource _cts = new CancellationTokenSource();

        private IContainer components;
        public static void Run()
        {
            // With AutoExit off, Utils.End only clears memory when the last ScanService instance
            // ends, so the service process stays alive.
            Utils.AutoExit = false;
            Run(new BelviTor());
        }

        public BelviTor()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.LogInfo("");
                // Cancels any earlier host before starting, so a restart does not leave two
                // listeners.
                StopHost();
                _isRunning = true;
                // StopHost disposed and nulled the previous source, so a new one is needed for
                // each start.
                _cts = new CancellationTokenSource();
                StartHost(null, _cts.Token);
            }
            catch (Exception ex)
            {
                // Only failures thrown synchronously land here; errors inside the queued work are
                // logged and set on the task that StartHost returns.
                _isRunning = false;
                Logger.LogException(ex);
                System.Environment.Exit(100);
            }
        }

        protected override void OnStop()
        {
            Logger.LogInfo("");
            StopHost();
        }

        public Task<string> StartHost(string id = null, CancellationToken token = default(CancellationToken))
        {
            Logger.LogInfo("");
            // The returned task completes with id when the token is cancelled, or faults with the
            // exception that ended the host.
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            ThreadPool.QueueUserWorkItem(async x =>
            {
                try
                {
                    // Cancelling the token completes the task, which lets the host close below.
                    token.Register(() => tcs.TrySetResult(id));
                    // Clients wait on this named event; it is set only after the pipe endpoint is
                    // open.
                    _eventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, ScanServiceHelper.GetTordaVoMutex(id));
                    using (var host = new ServiceHost(typeof(ScanService)))
                    {
                        var baseAddress = ScanServiceHelper.GetAddress(id);
                        var binding = ScanServiceHelper.CreateBinding();
                        host.AddServiceEndpoint(typeof(IScanServiceContract), binding, baseAddress);
                        host.Faulted += host_Faulted;
                        host.Open(TimeSpan.FromSeconds(60));
                        Logger.LogInfo("Address: " + baseAddress);
                        _eventHandle.Set();
                        // Awaiting inside the using block keeps the host open until cancellation.
                        await tcs.Task;
                        Logger.LogInfo("Close");
                        host.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.LogException(ex);
                    tcs?.TrySetException(ex);
                }
                finally
                {
                    Utils.ClearMemory();
                    // Resetting tells clients the endpoint is gone; there is nothing to reset if the
                    // handle was never created.
                    _eventHandle?.Reset();
                }
            });
            return tcs.Task;
        }

        private void StopHost()
        {
            // Clearing the flag before cancelling means a fault raised while the host closes is
            // only logged.
            _isRunning = false;
            if (_cts != null)
            {
                // Cancel runs the callback registered in StartHost, which completes the task and
                // lets host.Close run on the worker thread.
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }

        private void host_Faulted(object sender, EventArgs e)
        {
            Logger.LogInfo("Host faulted");
            if (_isRunning)
            {
                // Exits with 101 only while running as a service; a fault during a requested stop
                // is only logged.
                System.Environment.Exit(101);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoLog false stops ServiceBase from writing start and stop entries to the event log.
        /// </summary>
        private void InitializeComponent()
        {
            AutoLog = false;
            ServiceName = "TordaVo";
        }
    }
}
