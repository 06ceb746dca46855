using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

namespace Node_Manager
{
    /// <summary>
    /// Log class. Logs to a log file. Mainly used for error checking.
    /// </summary>
    class Log
    {
        /// <summary>
        /// Relative path, resolved against the current working directory.
        /// </summary>
        public static String LogPath = "NodeManager.log";

        /// <summary>
        /// General 'Write Log, but from an exception
        /// </summary>
        /// <param name="ex"></param>
        public static void Error(Exception ex)
        {
            // The stack trace is added only when present; an exception that was never thrown has
            // none.
            string log = ex.Message;
            if(!string.IsNullOrWhiteSpace(ex.StackTrace))
                log = log + Environment.NewLine + ex.StackTrace;
            Error(log);
        }

        /// <summary>
        /// Logs an error, while also formatting it properly in the log file
        /// </summary>
        /// <param name="error">The error</param>
        public static void Error(String error)
        {
            WriteText(GetMessageString("ERROR", error));
        }

        /// <summary>
        /// Logs an info message, while also formatting it properly in the log file
        /// </summary>
        /// <param name="info">The info message</param>
        public static void Info(String info)
        {
            WriteText(GetMessageString("INFO", info));
        }

        /// <summary>
        /// Logs a warning, while also formatting it properly in the log file
        /// </summary>
        /// <param name="warning">The warning</param>
        public static void Warning(String warning)
        {
            WriteText(GetMessageString("WARNING", warning));
        }

        /// <summary>
        /// Returns formatted log message
        /// </summary>
        /// <param name="level">INFO, WARNING or ERROR</param>
        /// <param name="message">Message to display</param>
        /// <returns></returns>
        private static string GetMessageString(string level, string message)
        {
            // Line layout: timestamp (day first, milliseconds after a comma), level, " - ",
            // message, newline.
            return (DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss,fff")) + " " + level + " - " + message + Environment.NewLine;
        }

        /// <summary>
        /// Saves a message to the log file
        /// </summary>
        /// <param name="message">Message to save</param>
        private static void WriteText(String message)
        {
            // Every write reads and rewrites the whole file before appending.
            if (File.Exists(LogPath))
            {
                String[] text = System.IO.File.ReadAllLines(LogPath);
                // Keeps the newest 149 lines, so a single-line message leaves the file at 150
                // lines; e.g. a 200-line file drops its first 51.
                int truncate = text.Length - 149;
                if (truncate > 0)
                    text = text.Skip(truncate).ToArray();
                System.IO.File.WriteAllLines(LogPath, text);
            }
            System.IO.File.AppendAllText(LogPath, message);
        }
    }
}
