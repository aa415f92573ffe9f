/*
 * Writes a message to the console and then as an Error or Information entry in the
 * "ZENRETIX.Conciliator" event log, under the source name the caller passes. WriteError and
 * WriteInfo run the same steps and differ only in the entry type. Before each write, if the log
 * already exists, its overflow policy is switched to overwriting old entries as needed. Any
 * failure in the event-log part is caught and printed to the console, so that part never throws to
 * the caller.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace ZENRETIX.Conciliator.UtilityLayer
{
    public static class Logging
    {
        public static void WriteError(string source, string message)
        {
            EventLog eventLog;
            // The message goes to the console before the event log is tried, so a platform
            // without an event log (Mono) still gets it.
            Console.WriteLine(message);
            try
            {
                string logName = "ZENRETIX.Conciliator";

                // When the log does not exist yet, this step is skipped, so its overflow policy
                // only changes on a call made after the log exists.
                if (EventLog.Exists(logName))
                {
                    var log = new EventLog(logName);
                    if (log.OverflowAction != OverflowAction.OverwriteAsNeeded)
                    {
                        // The retention-days argument 0 goes with OverwriteAsNeeded: once the log
                        // is full, the oldest entries are replaced.
                        log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                    }
                }

                // "." is the local machine, and the source comes from each call, so different
                // callers share one log while their entries carry their own source names.
                eventLog = new EventLog(logName, ".", source);
                eventLog.WriteEntry(message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                // The text names the module, this class and this method through reflection, and it
                // is only printed, so a logging failure does not reach the caller.
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                Console.WriteLine(errorMsg);
            }
        }

        public static void WriteInfo(string source, string message)
        {
            EventLog eventLog;
            // The message goes to the console before the event log is tried, so a platform
            // without an event log (Mono) still gets it.
            Console.WriteLine(message);
            try
            {
                string logName = "ZENRETIX.Conciliator";

                if (EventLog.Exists(logName))
                {
                    var log = new EventLog(logName);
                    if (log.OverflowAction != OverflowAction.OverwriteAsNeeded)
                    {
                        log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                    }
                }

                eventLog = new EventLog(logName, ".", source);
                eventLog.WriteEntry(message, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                Console.WriteLine(errorMsg);
            }
        }

    }
}
