/*
 * Singleton that connects one Filesystem driver and a DebugEventsQueue through SystemMonitorImpl,
 * and logs before and after start and stop.
 */
extern alias ZetaLongPaths;
using System;
using System.DirectoryServices;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using ZetaLongPaths;

using SystemMonitoring.Common;
using SystemMonitoring.Utils;
using SystemMonitoring;
using BusinessLayer.Common.Configurations;

namespace SystemMonitoring.Debug
{
    public class FilesystemMonitor : Singleton<FilesystemMonitor>, IDisposable
    {
        private SystemMonitorImpl _impl;

        /// <summary>
        /// Adding or removing a handler goes straight to _impl's ErrorEvent, so handlers receive
        /// the impl's errors.
        /// </summary>
        public event SystemMonitor.ErrorEventHandler ErrorEvent { add { _impl.ErrorEvent += value; } remove { _impl.ErrorEvent -= value; } }

        private FilesystemMonitor() 
        {
            // The same queue instance goes to both the driver and the impl, so the queue the
            // driver fills is the one the impl holds.
            MonitoringEventsQueue eventQueue = new DebugEventsQueue();

            DriversArray drivers = new DriversArray(
                new SystemMonitoring.FilesystemMonitoring.Filesystem(eventQueue));

            _impl = new SystemMonitorImpl(drivers, eventQueue);
        }

        public static bool IsSupported()
        {
            // Major version 6 and above means Windows Vista or Server 2008 and later.
            return Environment.OSVersion.Version.Major >= 6;
        }

        public void Dispose()
        {
            _impl.Dispose();
        }

        public void Start()
        {
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Starting filesystem monitoring");
            _impl.Start();
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Filesystem monitoring started");
        }

        public void Stop(string fileName = null)
        {
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Stopping filesystem monitoring");
            // fileName is passed on to the impl unchanged, and may be null.
            _impl.Stop(fileName);
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Filesystem monitoring stopped");
        }
    }
}
