/*
 * Logs the thread pool's current minimum and maximum thread counts, sets new maximums, and then
 * logs the maximums read back. All three messages go to Logging.WriteInfo as Information entries,
 * with the module name as the event source. The read-back in the third message is the only record
 * of whether the change took effect, because SetMaxThreads rejects values by returning false
 * instead of throwing, and that flag is not used here.
 */
using System;
using System.Reflection;
using System.Threading;

namespace ZENRETIX.Conciliator.UtilityLayer
{
    public class SharedFunctions
    {
        /// <summary>
        /// Both arguments become maximums. For example, on a 4-processor machine with minimums of 4
        /// and 4, passing 2 and 2 is rejected, and the third message repeats the second message's
        /// values.
        /// </summary>
        public static void ThreadPoolSize(int newWorkerThreads, int newCompletionPortThreads)
        {
            try
            {
                int currentWorkerThreads, currentCompletionPortThreads;

                // Get the current min threads.
                ThreadPool.GetMinThreads(out currentWorkerThreads, out currentCompletionPortThreads);

                string msgInfo = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "Current Min workerThreads " + currentWorkerThreads.ToString() + " completitionPortThreads " + currentCompletionPortThreads.ToString());
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msgInfo);

                // Get the current max threads.
                ThreadPool.GetMaxThreads(out currentWorkerThreads, out currentCompletionPortThreads);

                msgInfo = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "Current Max workerThreads " + currentWorkerThreads.ToString() + " completitionPortThreads " + currentCompletionPortThreads.ToString());
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msgInfo);

                // Change max threads to a new value.
                ThreadPool.SetMaxThreads(newWorkerThreads, newCompletionPortThreads);

                // Get the changed max threads values.
                ThreadPool.GetMaxThreads(out currentWorkerThreads, out currentCompletionPortThreads);

                msgInfo = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "Changed Max workerThreads " + currentWorkerThreads.ToString() + " completitionPortThreads " + currentCompletionPortThreads.ToString());
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msgInfo);
            }
            catch (Exception ex)
            {
                // Logging.WriteInfo catches its own event-log failures, so what is wrapped here
                // mostly comes from the ThreadPool calls, the console or the message building.
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }

    }
}
