using System;
using System.Linq;
using SystemMonitoring.Common;
using SystemMonitoring.FilesystemMonitoring;
using SystemMonitoring.RegistryMonitoring;
using SystemMonitoring.Utils;

namespace SystemMonitoring
{
    /// <summary>
    /// The monitor the program uses: the file system and registry drivers feed one difference
    /// file, which Stop saves.
    /// </summary>
    public class SystemMonitor : Singleton<SystemMonitor>, IDisposable
    {
        public delegate void ErrorEventHandler(object sender, Exception ex);

        private SystemMonitorImpl _impl;

        public event ErrorEventHandler ErrorEvent { add { _impl.ErrorEvent += value; } remove { _impl.ErrorEvent -= value; } }

        /// <summary>
        /// The configured ini file settings go to the file system driver, and the folder and
        /// extensions the driver uses go to the difference file.
        /// </summary>
        private SystemMonitor()
        {
            DiffFileEventsQueue eventQueue = new DiffFileEventsQueue();

            Filesystem filesystem = new Filesystem(eventQueue);
            filesystem.MaxIniFileSize = Configuration.MaxIniFileSize;
            filesystem.IniFilesExts = Configuration.IniFilesExts.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            eventQueue.DF.IniFilesPath = filesystem.IniFilesPath;
            eventQueue.DF.IniFilesExts = filesystem.IniFilesExts;

            DriversArray drivers = new DriversArray(filesystem, new Registry(eventQueue));

            _impl = new SystemMonitorImpl(drivers, eventQueue);
        }

        public void Dispose()
        {
            _impl.Dispose();
        }

        public void Start()
        {
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Starting system monitoring");
            _impl.Start();
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "System monitoring started");
        }

        /// <summary>
        /// The difference file is saved to fileName; with none, nothing is saved.
        /// </summary>
        public void Stop(string fileName = null)
        {
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "Stopping system monitoring");
            _impl.Stop(fileName);
            PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.INFO, "System monitoring stopped");
        }
    }
}
