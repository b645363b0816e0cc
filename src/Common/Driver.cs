/*
 * Manages a kernel driver as a Windows service through the service control manager, and reads its
 * events on a monitoring thread. InstallAndLoad deletes any old service of the same name, creates
 * a new one and starts it. Start runs the thread and then the derived class's monitoring, and Stop
 * reverses that order. UnloadAndUninstall stops the service and then deletes it. The flags
 * _installed, _loaded and _startedMonitoring record how far setup got, so Dispose undoes only the
 * finished steps, in reverse order. PollPort is the shared read loop that derived classes call
 * from their thread procedure; it pulls event records from the driver's filter port into the
 * events queue.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using SystemMonitoring.Utils;
using SystemMonitoring.Common;
using System.IO;
using Microsoft.Win32;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Any public lifecycle step that fails calls Dispose to roll back, then rethrows the error
    /// wrapped in a SystemMonitoringException that names the concrete type.
    /// </summary>
    abstract class Driver : MonitoringThread, IDriver
    {
        #region private types & members to use in derived classes

        /// <summary>
        /// Serves as both the service name and its display name in Install, and is the name
        /// OpenService looks up in Load and Unload.
        /// </summary>
        protected string _serviceName;	// e.g. "msigfsm"
        protected string _sysName;		// e.g. "msigfsm.sys"
        /// <summary>
        /// Folder relative to the application base; GetSysPath adds "x64" or "x32" and then
        /// _sysName.
        /// </summary>
        protected string _sysPath;
        protected SERVICE_TYPE _serviceType;

        /// <summary>
        /// Takes every event that PollPort parses; if it is null, each parsed event is logged as a
        /// warning and dropped.
        /// </summary>
        protected MonitoringEventsQueue _eventQueue;
        
        /// <summary>
        /// Set by StartMonitoring, cleared by StopMonitoring, and checked by Dispose.
        /// </summary>
        protected bool _startedMonitoring;
        /// <summary>
        /// Set only after the service has started, cleared after it has stopped.
        /// </summary>
        protected bool _loaded;
        /// <summary>
        /// Set only after CreateService succeeds, cleared after the delete completes.
        /// </summary>
        protected bool _installed;

        /// <summary>
        /// Target length of one polling pass: PollPort waits for whatever part of this the pass did
        /// not use.
        /// </summary>
        protected const uint _eventThreadTimeout = 200;	// minimum monitoring thread interval in ms

        #endregion

        #region public methods

        public Driver(MonitoringEventsQueue eventQueue)
        {
            // Set before the derived constructor runs; derived classes fill in the name, file and
            // service-type fields.
            _sysPath = "Tools\\SystemMonitoringUtility\\";
            _eventQueue = eventQueue;
        }

        ~Driver()
        {
            // Dispose can safely run more than once, because each step runs only while its flag is
            // still set.
            Dispose();
        }

        public override void Dispose()
        {
            // The base is disposed before the driver steps, so the monitoring thread is handled
            // before the driver is stopped.
            base.Dispose();

            // Each step is in its own try, so a failure in one does not skip the rest. The flag is
            // cleared even when the step throws.
            if (_startedMonitoring)
            {
                try
                { 
                    StopMonitoring(); 
                } 
                catch {}
                _startedMonitoring = false;
            }
            
            if (_loaded)
            {
                try
                {
                    Unload();
                }
                catch {}
                _loaded = false;
            }
            
            if (_installed)
            {
                try
                {
                    Uninstall();
                }
                catch {}
                _installed = false;
            }
        }

        /// <summary>
        /// If Install succeeds and Load throws, _installed is still true, so Dispose uninstalls the
        /// service before the exception is rethrown.
        /// </summary>
        public virtual void InstallAndLoad()
        {
            try
            {
                Install();
                Load();
            }
            catch (Exception ex)
            {
                Dispose();
                throw new SystemMonitoringException(this.GetType().Name + ": InstallAndLoad failed", ex);
            }
        }

        public virtual void UnloadAndUninstall()
        {
            try
            {
                Unload();
                Uninstall();
            }
            catch (Exception ex)
            {
                Dispose();
                throw new SystemMonitoringException(this.GetType().Name + ": UnloadAndUninstall failed", ex);
            }
        }

        /// <summary>
        /// The polling thread is started first, so it is already running when the driver is told to
        /// begin monitoring.
        /// </summary>
        public virtual void Start()
        {
            try
            {
                StartThread();
                StartMonitoring();
            }
            catch (Exception ex)
            {
                Dispose();
                throw new SystemMonitoringException(this.GetType().Name + ": Start failed", ex);
            }
        }

        /// <summary>
        /// Monitoring stops before the thread does; once a stop is requested, PollPort runs one
        /// more full drain, which picks up records the driver produced before it stopped.
        /// </summary>
        public virtual void Stop()
        {
            try
            {
                StopMonitoring();
                StopThread();
            }
            catch (Exception ex)
            {
                Dispose();
                throw new SystemMonitoringException(this.GetType().Name + ": Stop failed", ex);
            }
        }

        public new void WaitForStop()
        {
            base.WaitForStop();
        }

        #endregion

        #region public event

        public event ErrorEventHandler ErrorEvent;

        #endregion

        #region protected methods

        /// <summary>
        /// Exceptions from the monitoring thread go to ErrorEvent subscribers.
        /// </summary>
        protected override void MonitoringError(Exception ex)
        {
            TriggerErrorEvent(ex);
        }

        /// <summary>
        /// Removes any existing service of the same name, stopping it first if it is running. It
        /// then waits for the delete to finish so the create does not clash with the old entry, and
        /// registers a demand-start service that points at the binary path from GetSysPath.
        /// </summary>
        protected virtual void Install()
        {
            if (_installed)
            {
                throw new SystemMonitoringException("Already installed");
            }

            try
            {
                using (var scm = new ServiceManager(null, null, SC_MANAGER_ACCESS.SC_MANAGER_ALL_ACCESS))
                {
                    using (var service = Service.OpenServiceIfExist(scm, _serviceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS))
                    {
                        if (service != null)
                        {
                            if (service.IsStarted())
                            {
                                service.Stop();
                            }
                            service.Delete();
                        }
                    }

                    // Called even when no service existed before.
                    Service.WaitForDelete(scm, _serviceName);
                    
                    // The returned handle is closed at once; only the registration matters here,
                    // and the service is started later by Load.
                    using (var service = Service.CreateService(
                        scm,                                            // ServiceManager
                        _serviceName,                                   // szServiceName
                        _serviceName,                                   // szDisplayName
                        SERVICE_ACCESS.SERVICE_ALL_ACCESS,              // dwDesiredAccess
                        _serviceType,                                   // dwServiceType
                        SERVICE_START.SERVICE_DEMAND_START,             // dwStartType
                        SERVICE_ERROR.SERVICE_ERROR_NORMAL,             // dwErrorControl
                        GetSysPath(),                                   // szBinaryPathName
                        null,                                           // szLoadOrderGroup
                        0,                                              // pdwTagId
                        null,                                           // szDependencies
                        null,                                           // szServiceStartName
                        null)                                           // szPassword
                        )
                    { }

                    _installed = true;
                }
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException("Installing driver failed", ex);
            }
        }

        /// <summary>
        /// Does not stop the service itself; UnloadAndUninstall and Dispose both call Unload first.
        /// </summary>
        protected virtual void Uninstall()
        {
            if (!_installed)
            {
                throw new SystemMonitoringException("Not installed");
            }

            try
            {
                using (var scm = new ServiceManager(null, null, SC_MANAGER_ACCESS.SC_MANAGER_ALL_ACCESS))
                {
                    using (var service = Service.OpenService(scm, _serviceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS))
                    {
                        service.Delete();
                    }
                    // Waits for the delete so that a later Install can create the service again
                    // under the same name.
                    Service.WaitForDelete(scm, _serviceName);
                }
                _installed = false;
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException("Uninstalling driver failed", ex);
            }
        }

        /// <summary>
        /// OpenService must find the service, so Install has to come first.
        /// </summary>
        protected virtual void Load()
        {
            if (_loaded)
            {
                throw new SystemMonitoringException("Already loaded");
            }

            try
            {
                using (var scm = new ServiceManager(null, null, SC_MANAGER_ACCESS.SC_MANAGER_ALL_ACCESS))
                {
                    using (var service = Service.OpenService(scm, _serviceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS))
                    {
                        service.Start();
                    }
                }
                _loaded = true;
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException("Loading driver failed", ex);
            }
        }

        /// <summary>
        /// Unload requires Load to have run; derived overrides close their own handles before
        /// calling this.
        /// </summary>
        protected virtual void Unload()
        {
            if (!_loaded)
            {
                throw new SystemMonitoringException("Not loaded");
            }

            try
            {
                using (var scm = new ServiceManager(null, null, SC_MANAGER_ACCESS.SC_MANAGER_ALL_ACCESS))
                {
                    using (var service = Service.OpenService(scm, _serviceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS))
                    {
                        service.Stop();
                    }
                }
                _loaded = false;
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException("Unloading driver failed", ex);
            }
        }

        /// <summary>
        /// Polls the port about every _eventThreadTimeout ms. Each pass drains every batch while
        /// the driver reports MORE_DATA, then ends after a final drain once a stop is requested.
        /// Each record is read into an event from newEvent and handed to the queue.
        /// </summary>
        protected void PollPort(FilterPort port, int getEventsCommand, Func<MonitoringEvent> newEvent)
        {
            // Zero, so the first pass polls at once, without waiting.
            int waitTimeout = 0;
            long timeBegin, timeEnd;
            uint bytesReturned = 0;

            bool stopRequested = false;
            HRESULT hr;

            // Starts at 64 KB; it doubles on each too-small reply and never shrinks during the
            // call.
            int bufferSize = 0x10000;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                while (!stopRequested)
                {
                    // The stop check comes before the drain, so once a stop is signalled one last
                    // full drain still runs before the loop ends.
                    if (StopRequestedWaitHandler.WaitOne(waitTimeout))
                    {
                        stopRequested = true;
                    }

                    // Milliseconds, used to shorten the next wait by the time this pass took.
                    timeBegin = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                    do
                    {
                        hr = port.SendMessage(getEventsCommand, buffer, (uint)bufferSize, ref bytesReturned);

                        // MORE_DATA with zero bytes means not even one record fit, for example
                        // 0x10000 growing to 0x20000. The continue jumps to the loop condition,
                        // which is still MORE_DATA, so the request is sent again with the bigger
                        // buffer.
                        if (hr == HRESULT.MORE_DATA && bytesReturned == 0)
                        {
                            // buffer too small - increase buffer size and try again
                            bufferSize *= 2;
                            Marshal.FreeHGlobal(buffer);
                            buffer = Marshal.AllocHGlobal(bufferSize);
                            continue;
                        }

                        // Relies on GetFromData moving offset forward; an event for which it
                        // returns false is not queued.
                        uint offset = 0;
                        while (offset < bytesReturned)
                        {
                            MonitoringEvent ev = newEvent();

                            if (ev.GetFromData(buffer, ref offset))
                            {
                                if (_eventQueue != null)
                                {
                                    _eventQueue.AddEvent(ev);
                                }
                                else
                                {
                                    PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.WARNING, "Skip event: " + ev.ToString());
                                }
                            }
                        }

                        timeEnd = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        // If a pass took 50 ms the next wait is 150 ms; if it took 300 ms the
                        // result is negative and is clamped to 0.
                        waitTimeout = (int)Math.Max(_eventThreadTimeout - (timeEnd - timeBegin), 0);
                    }
                    while (hr == HRESULT.MORE_DATA);
                }

            }
            finally
            {
                // Freed even when SendMessage or parsing throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Only sets the flag; derived overrides send the start command first and then call this.
        /// </summary>
        protected virtual void StartMonitoring()
        {
            _startedMonitoring = true;
        }

        protected virtual void StopMonitoring()
        {
            _startedMonitoring = false;
        }

        #endregion


        #region private methods

        /// <summary>
        /// ErrorEvent is null when nobody has subscribed, and then the error is dropped.
        /// </summary>
        private void TriggerErrorEvent(Exception ex)
        {
            if (ErrorEvent != null)
            {
                ErrorEvent(this, ex);
            }
        }

        /// <summary>
        /// If DriveInfo rejects the path, it is parsed as a Uri instead: a UNC path counts as
        /// network, and anything that cannot be parsed counts as not network.
        /// </summary>
        static bool IsRunningFromNetwork(string rootPath)
        {
            try
            {
                DriveInfo di = new DriveInfo(rootPath);

                if (di.DriveType == DriveType.Network)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                try
                {
                    Uri uri = new Uri(rootPath);
                    return (uri.IsUnc);
                }
                catch
                {                    
                    return false;	// uri isn't local or network
                }
            }
        }

        /// <summary>
        /// On a 64-bit OS with base C:\App\ this gives C:\App\Tools\SystemMonitoringUtility\x64\
        /// followed by _sysName. It throws if the file is missing.
        /// </summary>
        private string GetSysPath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                                        _sysPath, Environment.Is64BitOperatingSystem ? "x64" : "x32", _sysName);

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Driver not found", path);
            }

            if (IsRunningFromNetwork(path))
            {
                // A binary on a network drive is copied to the temp folder, replacing any earlier
                // copy, and the service is registered with that local path.
                string newPath = Path.Combine(Path.GetTempPath(), _sysName);
                File.Copy(path, newPath, true);
                return newPath;
            }
            else
            {
                return path;
            }
        }

        #endregion
    }
}
