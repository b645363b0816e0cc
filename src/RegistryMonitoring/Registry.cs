using System;
using System.Runtime.InteropServices;
using SystemMonitoring.Common;
using SystemMonitoring.Utils;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.RegistryMonitoring
{
    /// <summary>
    /// Registry filter driver wrapper. It pulls events through a communication port, as the file
    /// system one does.
    /// </summary>
    class Registry : Driver
    {
        #region private types & members

        enum PortCommands
        {
            Start,
            Stop,
            GetEvents,
        }

        const uint _eventThreadTimeout = 200;	// minimum monitoring thread interval in ms

        const string _portName = "\\msigrsm_port";

        FilterPort _port;

        #endregion


        #region public methods

        public Registry(MonitoringEventsQueue eventQueue)
            : base(eventQueue)
        {
            _serviceName = "msigrsm";
            _sysName = _serviceName + ".sys";
            _serviceType = SERVICE_TYPE.SERVICE_KERNEL_DRIVER;
        }

        ~Registry()
        {
            Dispose();
        }

        #endregion


        #region protected methods

        /// <summary>
        /// Polls the port about every _eventThreadTimeout ms, draining every batch while the
        /// driver reports MORE_DATA, and ends after a final drain once a stop is requested.
        /// </summary>
        protected override void MonitoringProc()
        {
            int waitTimeout = 0;
            long timeBegin, timeEnd;
            uint bytesReturned = 0;

            bool stopRequested = false;
            HRESULT hr;

            int bufferSize = 0x10000;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                // Builds the key prefix table before any event name is converted.
                RegistryEvent.PrepareFixKeyName();

                while (!stopRequested)
                {
                    if (StopRequestedWaitHandler.WaitOne(waitTimeout))
                    {
                        stopRequested = true;
                    }

                    timeBegin = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                    do
                    {
                        hr = _port.SendMessage((int)PortCommands.GetEvents, buffer, (uint)bufferSize, ref bytesReturned);

                        // Not even one event fits: the buffer doubles and the request repeats.
                        if (hr == HRESULT.MORE_DATA && bytesReturned == 0)
                        {
                            bufferSize *= 2;
                            Marshal.FreeHGlobal(buffer);
                            buffer = Marshal.AllocHGlobal(bufferSize);
                            continue;
                        }

                        uint offset = 0;
                        while (offset < bytesReturned)
                        {
                            RegistryEvent ev = new RegistryEvent();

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
                        waitTimeout = (int)Math.Max(_eventThreadTimeout - (timeEnd - timeBegin), 0);
                    }
                    while (hr == HRESULT.MORE_DATA);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        protected override void Load()
        {
            base.Load();

            try
            {
                // The port exists once Load has started the driver.
                _port = new FilterPort(_portName);
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException(this.GetType().Name + ": Opening port failed", ex);
            }
        }

        /// <summary>
        /// The port closes before the service stops.
        /// </summary>
        protected override void Unload()
        {
            try
            {
                if (_port != null)
                {
                    _port.Dispose();
                    _port = null;
                }
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException(this.GetType().Name + ": Closing device failed", ex);
            }

            base.Unload();
        }

        protected override void StartMonitoring()
        {
            if (_startedMonitoring)
            {
                throw new SystemMonitoringException("Already started");
            }

            uint unused = 0;
            _port.SendMessage((int)PortCommands.Start, IntPtr.Zero, 0, ref unused);

            base.StartMonitoring();
        }

        protected override void StopMonitoring()
        {
            if (!_startedMonitoring)
            {
                throw new SystemMonitoringException("Not started");
            }

            uint unused = 0;
            _port.SendMessage((int)PortCommands.Stop, IntPtr.Zero, 0, ref unused);

            base.StopMonitoring();
        }

        #endregion
    }
}
