/*
 * Configures NLog once, on first use of this static class, and wraps it in log calls that retry
 * and swallow their failures. The static constructor publishes a log directory, registers two
 * layout renderers, loads an XML config and makes sure a console target exists. It then fetches
 * the single logger that every Log method writes through. LogException reduces an exception to its
 * base, adds the calling method and the stack trace, and hands the text to LogError.
 */
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

using System;
using System.Diagnostics;
using System.IO;

using Ex = System.Exception;

namespace BelviTor
{
    public static class Logger
    {
        static Logger()
        {
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            // Interactive sessions log under the user's application data folder, while a
            // non-interactive process such as a service uses the machine-wide common folder. The
            // combined path is set as the global context value logDir, where the XML config can
            // reference it.
            var appDataFolder = Environment.UserInteractive ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            GlobalDiagnosticsContext.Set("logDir", Path.Combine(appDataFolder, "Obbenix Solutions AG", "OBBENIX", "Log"));

            // These are registered before either config file is parsed, so layouts in the file can
            // name ${tab} and ${pid}.
            LayoutRenderer.Register<TabLayoutRenderer>("tab");
            LayoutRenderer.Register<PIDLayoutRenderer>("pid");
            var minLevel = LogLevel.Info;
            LoggingConfiguration config;
            const string targetName = "TordaVo";
            // A file named "NLog.TordaVo.config" beside the executable wins; otherwise the shared
            // NLog.config is loaded and its rules are replaced.
            var file = Path.Combine(currentDir, "NLog." + targetName + ".config");

            // A config file named after targetName and placed beside the executable is used as is.
            // Otherwise the shared NLog.config is loaded and its rules are replaced.
            if (File.Exists(file))
            {
                config = new XmlLoggingConfiguration(file, true);
            }
            else
            {
                config = new XmlLoggingConfiguration(Path.Combine(currentDir, "NLog.config"), true);
                // The shared config's own rules are dropped so that only the TordaVo target
                // receives Info and above from every logger.
                config.LoggingRules.Clear();
                var target = config.FindTargetByName(targetName);
                config.LoggingRules.Add(new LoggingRule("*", minLevel, target));
            }

            var consoleTarget = "console";
            var consoleTargetObject = config.FindTargetByName(consoleTarget);
            // A console target is added only when the loaded config has none named console, so a
            // console target defined in the config keeps its own settings. The added target gets
            // Info and above from every logger.
            if (consoleTargetObject == null)
            {
                consoleTargetObject = new NLog.Targets.ColoredConsoleTarget(consoleTarget);
                config.AddTarget("console", consoleTargetObject);
                config.LoggingRules.Add(new LoggingRule("*", minLevel, consoleTargetObject));
            }

            LogManager.Configuration = config;

            // LogInfo, LogDebugInfo and LogError all write through this one named logger.
            _logger = LogManager.GetLogger(targetName);
        }

        static NLog.Logger _logger;

        public static void LogException(Ex exception, string message = null, params object[] args)
        {
            try
            {
                // The innermost exception is taken, so a wrapped exception is logged with the type
                // and message of its root cause.
                exception = exception.GetBaseException();
                var log = exception.Message;
                Console.ForegroundColor = ConsoleColor.Red;
                var details = new System.Text.StringBuilder(log);
                if (!string.IsNullOrEmpty(exception.StackTrace))
                {
                    details.Append(string.Format("{0}STACKTRACE:{0}{1}", Environment.NewLine, exception.StackTrace));
                }

                var currentMethodName = "[NULL]";
                try
                {
                    // Frame 1 is the caller of LogException, because frame 0 is this method
                    // itself. Passing false skips the file and line lookup. If the frame or its
                    // declaring type cannot be read, the name stays [NULL].
                    var frame = new StackFrame(1, false);
                    var method = frame.GetMethod();
                    currentMethodName = string.Format("[{0}.{1}]", method.DeclaringType.FullName, method.Name);
                }
                catch (Ex ex)
                {
                    Console.WriteLine("Stack trace exception: {0}", ex.Message);
                    currentMethodName = "[NULL]";
                }

                // Example: a FileNotFoundException raised while Foo.Bar calls this gives
                // "[Foo.Bar]", a tab, "FileNotFoundException", a newline, then "MESSAGE: "
                // followed by the message and stack trace. The caller's message comes after the
                // final newline, and args are passed on to LogError as format arguments.
                log = string.Format("{0}\t{1}{3}MESSAGE: {2}{3}", currentMethodName, exception.GetType().Name, details, Environment.NewLine);
                if (!string.IsNullOrEmpty(message))
                {
                    log += message;
                }

                LogError(log, args);
            }
            catch (Ex ex)
            {
                Console.WriteLine("LogException exception: {0}", ex.Message);
            }
        }

        public static void LogInfo(string message = null, params object[] args)
        {
            // A null message becomes empty, so the bare LogInfo() calls made in ScanService still
            // write an entry.
            if (message is null)
            {
                message = string.Empty;
            }
            // The call is tried up to nine times, with i running from 1 to 9, and sleeps i
            // milliseconds after each failure. A persistent failure therefore costs about 45 ms
            // before the entry is silently dropped. ThreadAbortException is rethrown so the thread
            // can still be aborted.
            for (int i = 1; i < 10; i++)
            {
                try
                {
                    _logger.Info(message, args);
                    break;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                    System.Threading.Thread.Sleep(i);
                }
            }
        }

        public static void LogDebugInfo(string message, params object[] args)
        {
            // This uses the same retry loop as LogInfo. Entries appear only if the active config
            // enables Debug, and the rules this class adds itself start at Info.
            for (int i = 1; i < 10; i++)
            {
                try
                {
                    _logger.Debug(message, args);
                    break;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                    System.Threading.Thread.Sleep(i);
                }
            }
        }

        public static void LogError(string message, params object[] args)
        {
            for (int i = 1; i < 10; i++)
            {
                try
                {
                    _logger.Error(message, args);
                    break;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                    System.Threading.Thread.Sleep(i);
                }
            }
        }
    }

    /// <summary>
    /// Writes a literal tab wherever a layout uses ${tab}.
    /// </summary>
    [LayoutRenderer("tab")]
    public class TabLayoutRenderer : LayoutRenderer
    {
        protected override void Append(
            System.Text.StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append("\t");
        }
    }

    [LayoutRenderer("pid")]
    public class PIDLayoutRenderer : LayoutRenderer
    {
        /// <summary>
        /// Looks up the current process on each event to write its id.
        /// </summary>
        protected override void Append(
            System.Text.StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(Process.GetCurrentProcess().Id);
        }
    }
}
