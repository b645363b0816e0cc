/*
 * An exception type for errors the monitoring code raises, with a message and optionally the
 * exception behind it.
 */
using System;

namespace SystemMonitoring.Utils
{
    public class SystemMonitoringException : Exception
    {
        public SystemMonitoringException(string message)
            : base(message)
        {
        }

        public SystemMonitoringException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
