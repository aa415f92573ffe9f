/*
 * Wraps NLog loggers. The static constructor runs once before the type is first used: it publishes
 * the log directory as the global diagnostics value logDir and registers the tab and pid layout
 * renderers, so NLog layouts can refer to them. Each instance holds one named Logger, and its
 * Info, Debug and Error helpers retry a failing write and silently drop the message if every
 * attempt fails. The static GetLogger returns a plain NLog logger without that retry.
 */
using System.Threading;
using NLog;
using NLog.LayoutRenderers;
using IxtaVik;
using System.Text;
using System.Diagnostics;

namespace TelbeNix
{
    public class NLogger
    {
        static NLogger()
        {
            GlobalDiagnosticsContext.Set("logDir", TzTypesSettings.LogDirectory);
            LayoutRenderer.Register<TabLayoutRenderer>("tab");
            LayoutRenderer.Register<PIDLayoutRenderer>("pid");
        }

        protected Logger m_logger;

        public static ILogger GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }

        public Logger Logger
        {
            get
            {
                return m_logger;
            }
        }

        public NLogger(string loggerName)
        {
            m_logger = LogManager.GetLogger(loggerName);
        }

        public void LogInfo(string message, params object[] args)
        {
            // Attempts run for i = 1 to 9, and the thread sleeps i ms after each failure; a
            // message that never gets written costs nine tries and 45 ms of sleep (1+2+…+9).
            const int RETRY_SLEEP = 1;
            int i;
            for (i = 1; i < 10; i++)
            {
                try
                {

                    m_logger.Info(message, args);

                    break;
                }
                catch (ThreadAbortException)
                {
                    // Thread aborts are rethrown so the loop cannot swallow them; any other
                    // exception just leads to the next attempt.
                    throw;
                }
                catch
                {

                };
                Thread.Sleep(i * RETRY_SLEEP);
            }
        }

        public void LogDebugInfo(string message, params object[] args)
        {
            const int RETRY_SLEEP = 1;
            int i;

            for (i = 1; i < 10; i++)
            {
                try
                {
                    // Same retry scheme as LogInfo, at Debug level.
                    m_logger.Debug(message, args);

                    break;
                }
                catch (ThreadAbortException)
                { throw; }
                catch
                {

                };
                Thread.Sleep(i * RETRY_SLEEP);
            }
        }

        public void LogError(string message, params object[] args)
        {
            const int RETRY_SLEEP = 1;
            int i;
            for (i = 1; i < 10; i++)
            {
                try
                {

                    // Same retry scheme again, at Error level; a failed error write is also lost
                    // silently.
                    m_logger.Error(message, args);

                    break;
                }
                catch (ThreadAbortException)
                { throw; }
                catch
                {

                };
                Thread.Sleep(i * RETRY_SLEEP);
            }
        }


    }

    /// <summary>
    /// A NLog layout renderer that renders a tab character.
    /// </summary>
    [LayoutRenderer("tab")]
    public class TabLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append("\t");
        }
    }

    [LayoutRenderer("pid")]
    public class PIDLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Looks up the current process again for every rendered event.
            builder.Append(Process.GetCurrentProcess().Id);
        }
    }
}
