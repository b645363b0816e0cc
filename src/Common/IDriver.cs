using System;
using System.Collections.Generic;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Declared here, so that files importing both this namespace and System.IO take this one.
    /// </summary>
    delegate void ErrorEventHandler(object sender, Exception ex);

    /// <summary>
    /// The steps SystemMonitorImpl takes with each kernel driver.
    /// </summary>
    interface IDriver : IDisposable
    {
        event ErrorEventHandler ErrorEvent;

        void InstallAndLoad();
        void UnloadAndUninstall();
        void Start();
        void Stop();
        void WaitForStop();
    }

    /// <summary>
    /// The drivers one monitor runs, in the order they are started.
    /// </summary>
    class DriversArray : List<IDriver>
    {
        public DriversArray(params IDriver[] drivers)
            : base(drivers)
        {
        }
    }
}
