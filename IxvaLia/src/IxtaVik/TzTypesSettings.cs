using System;
using System.IO;

namespace IxtaVik
{
    public static class TzTypesSettings
    {
        /// <summary>
        /// Folder of the log files; TelbeNix hands it to NLog as ${gdc:logDir}.
        /// </summary>
        public static string LogDirectory { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        /// <summary>
        /// Splits a "from-to" filter text into its two bounds.
        /// </summary>
        public static char SeparatorFilterFromTo { get; set; } = '-';

        /// <summary>
        /// Appends the exception with its source to Exceptions.log in LogDirectory.
        /// </summary>
        public static void LogException(string source, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, "Exceptions.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + source + "\t" + ex + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
