/*
 * Counts live service instances. When the last one ends, it either exits the process or forces a
 * full garbage collection and, on Windows, trims the working set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace BelviTor
{
    public static class Utils
    {
        /// <summary>
        /// Changed only through Interlocked, by Begin and End.
        /// </summary>
        static int _counter = 0;

        [DllImport("kernel32")]
        public static extern int SetProcessWorkingSetSize(System.IntPtr process,
           int minimumWorkingSetSize, int maximumWorkingSetSize);

        public static bool AutoExit { get; set; } = true;

        public static void ClearMemory()
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            if (ScanServiceHelper.IsWindows)
            {
                // Passing -1 for both sizes asks Windows to trim the working set. The call is made
                // only on Windows because the function is imported from kernel32.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }

        public static void Begin()
        {
            Interlocked.Increment(ref _counter);
        }
        public static void End()
        {
            // The decrement and its result are one atomic step, so of the instances ending together
            // exactly the last one sees zero.
            if (Interlocked.Decrement(ref _counter) == 0)
            {
                if (AutoExit)
                {
                    System.Environment.Exit(0);
                }
                else
                {
                    ClearMemory();
                }
            }
        }
    }
}
