using System;
using SystemMonitoring.Common;
using SystemMonitoring.Utils;

namespace SystemMonitoring
{
    /// <summary>
    /// Runs a set of drivers that feed one events queue; the public monitors hand their work on to
    /// it.
    /// </summary>
    internal class SystemMonitorImpl : IDisposable
    {
        private DriversArray _drivers;
        private MonitoringEventsQueue _eventQueue;
        private bool _started;

        /// <summary>
        /// Errors of every driver and of the queue.
        /// </summary>
        public event SystemMonitor.ErrorEventHandler ErrorEvent;

        public SystemMonitorImpl(DriversArray drivers, MonitoringEventsQueue eventQueue)
        {
            _drivers = drivers;
            _eventQueue = eventQueue;

            foreach (IDriver driver in _drivers)
            {
                driver.ErrorEvent += TriggerErrorEvent;
            }
            _eventQueue.ErrorEvent += TriggerErrorEvent;
        }

        /// <summary>
        /// The queue starts empty and its thread runs before the drivers start, so no event is
        /// lost. When a driver fails, what was started is undone before the exception goes on.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                switch (Configuration.OnMonitoringStartedTwice)
                {
                    case Configuration.MonitoringStartedTwice.DoNothing:
                        return;
                    case Configuration.MonitoringStartedTwice.ThrowException:
                        throw new SystemMonitoringException("Monitoring is already started");
                    case Configuration.MonitoringStartedTwice.Restart:
                        Stop(null);
                        break;
                }
            }

            _eventQueue.Clear();
            _eventQueue.StartThread();
            try
            {
                foreach (IDriver driver in _drivers)
                {
                    driver.InstallAndLoad();
                    driver.Start();
                }
            }
            catch
            {
                StopDriversAndQueue();
                throw;
            }
            _started = true;
        }

        /// <summary>
        /// The drivers stop first, then the queue handles every pending event; the result is saved
        /// only when a file name is given.
        /// </summary>
        public void Stop(string fileName)
        {
            if (!_started)
            {
                if (Configuration.OnMonitoringStoppedTwice == Configuration.MonitoringStoppedTwice.ThrowException)
                {
                    throw new SystemMonitoringException("Monitoring is not started");
                }
                return;
            }

            _started = false;
            foreach (IDriver driver in _drivers)
            {
                driver.Stop();
                driver.WaitForStop();
                driver.UnloadAndUninstall();
            }

            _eventQueue.StopThread();
            _eventQueue.WaitForStop();

            if (fileName != null)
            {
                _eventQueue.Save(fileName);
            }
        }

        public void Dispose()
        {
            StopDriversAndQueue();
            _eventQueue.Dispose();
            _started = false;
        }

        /// <summary>
        /// Each driver undoes only the steps it has done.
        /// </summary>
        private void StopDriversAndQueue()
        {
            foreach (IDriver driver in _drivers)
            {
                driver.Dispose();
            }
            _eventQueue.StopThread();
            _eventQueue.WaitForStop();
        }

        private void TriggerErrorEvent(object sender, Exception ex)
        {
            if (ErrorEvent != null)
            {
                ErrorEvent(sender, ex);
            }
        }
    }
}
