/*
 * Same wiring as the filesystem debug monitor, but with the Registry driver: one DebugEventsQueue
 * is shared by the driver and SystemMonitorImpl, and Start and Stop log around the impl's calls.
 */
extern alias ZetaLongPaths;
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using PACE.Common.RegistryFileParser;
using PACE.Common.RegistryFileParser.Abstraction;
using ZetaLongPaths;
using SystemMonitoring.Common;
using SystemMonitoring.Utils;
using SystemMonitoring;
using BusinessLayer.Common.Configurations;

namespace SystemMonitoring.Debug
{
    /// <summary>
    /// RegistryMonitor is a singleton (same instance is loaned every time).
    /// Collects registry monitoring events from registry driver.
    /// </summary>
    public class RegistryMonitor : Singleton<RegistryMonitor>, IDisposable
    {
        private SystemMonitorImpl _impl;

        /// <summary>
        /// Handlers are attached to _impl's ErrorEvent, not stored here.
        /// </summary>
        public event SystemMonitor.ErrorEventHandler ErrorEvent { add { _impl.ErrorEvent += value; } remove { _impl.ErrorEvent -= value; } }

        private RegistryMonitor()
        {
            // A fresh queue belongs to this instance; the driver writes parsed registry events
            // into it.
            MonitoringEventsQueue eventQueue = new DebugEventsQueue();

            DriversArray drivers = new DriversArray(
                new SystemMonitoring.RegistryMonitoring.Registry(eventQueue));

            _impl = new SystemMonitorImpl(drivers, eventQueue);
        }

        public static bool IsSupported()
        {
            // True on Windows Vista or Server 2008 and later.
            return Environment.OSVersion.Version.Major >= 6;
        }

        public void Dispose()
        {
            // All cleanup, including the driver, is left to the impl.
            _impl.Dispose();
        }

        public void Start()
        {
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Starting registry monitoring");
            _impl.Start();
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Registry monitoring started");
        }

        public void Stop(string fileName = null)
        {
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Stopping registry monitoring");
            // fileName is passed through to the impl; the start and stop log lines come before and
            // after the impl call.
            _impl.Stop(fileName);
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Registry monitoring stopped");
        }
    }
}
