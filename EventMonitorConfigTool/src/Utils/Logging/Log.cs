/*
 * Formats every line as local time, level and message and passes it to Trace.WriteLine, so it
 * reaches whatever trace listeners are registered and is dropped when there are none.
 */
using System;
using System.Diagnostics;

namespace EventMonitorConfigTool.Utils.Logging
{
    /// <summary>
    /// Writes the tool's log lines to the trace listeners.
    /// </summary>
    public static class Log
    {
        public static void Debug(string format, params object[] args)
        {
            // Formats only when arguments are given, so a message containing braces and no
            // arguments is written as is instead of throwing FormatException.
            Write("DEBUG", args.Length > 0 ? string.Format(format, args) : format);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Exception(Exception exception, string message = null)
        {
            // The exception's ToString adds its type, message and stack trace.
            Write("ERROR", (message == null ? string.Empty : message + ": ") + exception);
        }

        public static void Exception(string message, Exception exception)
        {
            Exception(exception, message);
        }

        private static void Write(string level, string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
        }
    }
}
