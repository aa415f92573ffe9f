/*
 * Entry point that runs the scanner as a Windows service, as a starter for that installed service,
 * or as a console host. In console mode the first argument is an id passed to StartHost and the
 * second is a process id to watch. The host runs until Ctrl+C cancels the shared token source, the
 * watched process exits, or the host task finishes. Errors are logged, and when no process is
 * watched the console waits for a key before exiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace BelviTor
{
    class Program
    {
        /// <summary>
        /// Process-wide cancellation, triggered by Ctrl+C or by the watched process exiting.
        /// </summary>
        internal static readonly CancellationTokenSource _cts = new CancellationTokenSource();
        static int pid = 0;
        static async Task<int> Main(string[] args)
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                var arguments = new List<string>(args);

                // Service mode returns 1 once the call returns.
                if (arguments.Contains("-service") || arguments.Contains("-s"))
                {
                    BelviTor.Run();
                    return 1;
                }

                // Starts or continues the installed service whose name matches case-insensitively.
                // If that throws and the process is not elevated, it relaunches itself with the
                // runas verb and the same flag, then returns 1. An elevated failure is swallowed
                // and still returns 0. If no service matches, execution falls through to console
                // mode.
                if (arguments.Contains("-runService"))
                {
                    string name = "TordaVo";

                    foreach (ServiceController serviceController in ServiceController.GetServices())
                    {
                        if (name.ToUpper() == serviceController.ServiceName.ToUpper())
                        {
                            try
                            {
                                if (serviceController.Status == ServiceControllerStatus.Paused)
                                {
                                    serviceController.Continue();
                                }
                                else
                                {
                                    serviceController.Start();
                                }
                            }
                            catch (Exception)
                            {
                                if (!IsAdministrator)
                                {
                                    var process = new Process
                                    {
                                        StartInfo = { FileName = Process.GetCurrentProcess().MainModule.FileName, Arguments = "-runService", UseShellExecute = true, Verb = "runas" }
                                    };
                                    process.Start();
                                    return 1;
                                }
                            }

                            return 0;
                        }
                    }
                }

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("TordaVo host started at {0}", DateTime.Now);
                Console.WriteLine("Press CTRL+C to stop host.");
                Console.ResetColor();
                Console.CancelKeyPress += Console_CancelKeyPress;

                // With no arguments the process stays alive after the last service instance ends.
                // With arguments, Utils.End exits the process when the instance count reaches
                // zero.
                Utils.AutoExit = false;

                string id = null;
                // Example: arguments "7 4120" give id "7" and watch process 4120. A non-numeric
                // second argument throws, and the catch below returns -1.
                if (arguments.Count > 0)
                {
                    Utils.AutoExit = true;
                    id = arguments[0];
                    if (arguments.Count > 1)
                    {
                        pid = int.Parse(arguments[1]);
                    }
                }
                using (var service = new BelviTor())
                {
                    var cancelToken = _cts.Token;
                    var serviceTask = service.StartHost(id, cancelToken);

                    if (pid == 0)
                    {
                        await serviceTask;
                    }
                    else
                    {
                        // GetProcessById throws if the process is no longer running. Each pass
                        // waits at most one second, then returns on cancellation or on the watched
                        // process exiting. On exit it first cancels the shared token so the host
                        // stops too.
                        var process = Process.GetProcessById(pid);
                        while (!serviceTask.IsCompleted)
                        {
                            var delayTask = Task.Delay(1000, _cts.Token);
                            await Task.WhenAny(serviceTask, delayTask);
                            if (cancelToken.IsCancellationRequested)
                            {
                                return 0;
                            }
                            if (process.HasExited)
                            {
                                _cts.Cancel();
                                return 0;
                            }
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogInfo(ex.Message + Environment.NewLine + ex.StackTrace);
                Logger.LogException(ex);
                // Waits for a key only when no process is being watched. A child of another
                // process returns -1 at once.
                if (pid == 0)
                {
                    Console.ResetColor();
                    Console.WriteLine("Press any key to exit");
                    Console.ReadKey();
                }

                return -1;
            }
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role, and false
        /// when no identity is returned.
        /// </summary>
        public static bool IsAdministrator
        {
            get
            {
                var identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }

                return false;
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception)
            {
                var ex = e.ExceptionObject as Exception;
                ex = ex.GetBaseException();
                Logger.LogError("UnhandledException: " + ex.Message);
            }
            else
            {
                Logger.LogError("UnhandledException: " + e.ExceptionObject.ToString());
            }
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            _cts.Cancel();
            // Setting Cancel keeps Ctrl+C from terminating the process, so Main can unwind and
            // dispose the host after the token is cancelled.
            e.Cancel = true;
        }
    }
}
