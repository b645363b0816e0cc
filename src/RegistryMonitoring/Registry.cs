/*
 * Runs the registry kernel driver through the base Driver steps. Load opens the filter port once
 * the driver is loaded. StartMonitoring and StopMonitoring send commands over that port, and
 * MonitoringProc polls it with GetEvents, using a factory that makes RegistryEvent objects. Unload
 * closes the port before the base unloads the driver.
 */
using System;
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

        /// <summary>
        /// The values are sent as command numbers (Start 0, Stop 1, GetEvents 2), so their order
        /// must match what the driver reads.
        /// </summary>
        enum PortCommands
        {
            Start,
            Stop,
            GetEvents,
        }

        const string _portName = "\\msigrsm_port";

        FilterPort _port;

        #endregion


        #region public methods

        public Registry(MonitoringEventsQueue eventQueue)
            : base(eventQueue)
        {
            // The service is named after the driver file without ".sys".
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

        protected override void MonitoringProc()
        {
            // Builds the key prefix table before any event name is converted.
            RegistryEvent.PrepareFixKeyName();

            PollPort(_port, (int)PortCommands.GetEvents, () => new RegistryEvent());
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

        protected override void Unload()
        {
            try
            {
                // The null check lets Unload run when the port never opened, and again after it
                // was already closed.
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

            // The port is closed before the base unloads, the reverse of the order Load uses.
            base.Unload();
        }

        protected override void StartMonitoring()
        {
            // The check comes before the send, so a second Start sends no second command to the
            // driver.
            if (_startedMonitoring)
            {
                throw new SystemMonitoringException("Already started");
            }

            uint unused = 0;
            // No input buffer is sent, and the reply size is ignored.
            _port.SendMessage((int)PortCommands.Start, IntPtr.Zero, 0, ref unused);

            // base.StartMonitoring runs only if sending the command threw no exception.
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
