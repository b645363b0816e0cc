/*
 * Defines the log levels and a static call that writes each message with a timestamp and its
 * level.
 */
using System;

namespace PACE.Common.Logging
{
    public enum LogLevel
    {
        INFO,
        WARNING,
        ERROR,
    }

    /// <summary>
    /// Writes one line per call to standard error.
    /// </summary>
    public static class Logger
    {
        public static void Log(LogLevel level, string message, params object[] args)
        {
            // Formatting runs only when args are passed, so a message that contains braces but has
            // no args is written as is.
            string text = (args != null && args.Length > 0) ? string.Format(message, args) : message;
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
