/*
 * Wraps the Win32 Service Control Manager. ServiceManager opens the manager's handle, and Service
 * opens, creates, starts, stops, queries and deletes one service through that handle, for example
 * a kernel or file system driver started on demand. A failed open, create, start, stop, query or
 * delete becomes a Win32Exception built from the thread's last error, except that
 * OpenServiceIfExist returns null for a missing service. A Service reads the manager's Handle only
 * while it is being opened or created. Both classes close their handle with CloseServiceHandle in
 * Dispose and then zero it. WaitForDelete polls until a deleted service's name is free again.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace SystemMonitoring.Utils.Native
{
    #region enums (Win32 values)

    /// <summary>
    /// Only the all-access right is defined; the value is the Win32 constant and is passed to the
    /// API unchanged.
    /// </summary>
    [Flags]
    enum SC_MANAGER_ACCESS : uint
    {
        SC_MANAGER_ALL_ACCESS = 0xF003F,
    }

    [Flags]
    enum SERVICE_ACCESS : uint
    {
        SERVICE_ALL_ACCESS = 0xF01FF,
    }

    enum SERVICE_TYPE : uint
    {
        SERVICE_KERNEL_DRIVER = 0x1,
        SERVICE_FILE_SYSTEM_DRIVER = 0x2,
    }

    enum SERVICE_START : uint
    {
        SERVICE_DEMAND_START = 0x3,
    }

    enum SERVICE_ERROR : uint
    {
        SERVICE_ERROR_NORMAL = 0x1,
    }

    #endregion

    /// <summary>
    /// A handle to the Service Control Manager.
    /// </summary>
    class ServiceManager : IDisposable
    {
        /// <summary>
        /// Read by Service when it opens or creates a service; it is zero after Dispose.
        /// </summary>
        internal IntPtr Handle { get; private set; }

        public ServiceManager(string machineName, string databaseName, SC_MANAGER_ACCESS access)
        {
            Handle = OpenSCManagerW(machineName, databaseName, access);
            if (Handle == IntPtr.Zero)
            {
                // SetLastError on the import keeps the error code, so GetLastWin32Error must be
                // read straight after the failing call, before any other call can change it.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                // The manager's handle is closed with the same advapi32 function as a service
                // handle, which is why Service makes that import internal.
                Service.CloseServiceHandle(Handle);
                Handle = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenSCManagerW(string lpMachineName, string lpDatabaseName, SC_MANAGER_ACCESS dwDesiredAccess);
    }

    /// <summary>
    /// A handle to one service.
    /// </summary>
    class Service : IDisposable
    {
        #region private types & members

        /// <summary>
        /// OpenServiceIfExist returns null for this error code instead of throwing.
        /// </summary>
        const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        const uint SERVICE_CONTROL_STOP = 0x1;
        /// <summary>
        /// IsStarted compares dwCurrentState with this value, so stopped and pending states count
        /// as not started.
        /// </summary>
        const uint SERVICE_RUNNING = 0x4;

        /// <summary>
        /// Seven sequential uints match the Win32 SERVICE_STATUS layout, so the struct can be
        /// passed by ref to ControlService and QueryServiceStatus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        IntPtr _handle;

        #endregion

        #region public methods

        /// <summary>
        /// Private, so instances come only from the static open and create methods, and each of
        /// these passes a handle it has already checked is not zero.
        /// </summary>
        private Service(IntPtr handle)
        {
            _handle = handle;
        }

        /// <summary>
        /// Throws when the service does not exist.
        /// </summary>
        public static Service OpenService(ServiceManager scm, string serviceName, SERVICE_ACCESS access)
        {
            IntPtr handle = OpenServiceW(scm.Handle, serviceName, access);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return new Service(handle);
        }

        /// <summary>
        /// Returns null when the service does not exist.
        /// </summary>
        public static Service OpenServiceIfExist(ServiceManager scm, string serviceName, SERVICE_ACCESS access)
        {
            IntPtr handle = OpenServiceW(scm.Handle, serviceName, access);
            if (handle == IntPtr.Zero)
            {
                // The error is read once and kept, because both the comparison and the exception
                // need it.
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_SERVICE_DOES_NOT_EXIST)
                {
                    return null;
                }
                throw new Win32Exception(error);
            }
            return new Service(handle);
        }

        /// <summary>
        /// A tag id of 0 asks for no tag.
        /// </summary>
        public static Service CreateService(ServiceManager scm, string serviceName, string displayName,
            SERVICE_ACCESS access, SERVICE_TYPE serviceType, SERVICE_START startType, SERVICE_ERROR errorControl,
            string binaryPathName, string loadOrderGroup, int tagId, string dependencies,
            string serviceStartName, string password)
        {
            // Null strings go to the API as null pointers.
            IntPtr handle = CreateServiceW(scm.Handle, serviceName, displayName, access, serviceType, startType,
                errorControl, binaryPathName, loadOrderGroup, IntPtr.Zero, dependencies, serviceStartName, password);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return new Service(handle);
        }

        /// <summary>
        /// A deleted service keeps its name until its last handle closes; this waits until the
        /// name is free.
        /// </summary>
        public static void WaitForDelete(ServiceManager scm, string serviceName)
        {
            Service service;
            // Each pass opens the service, closes the handle at once so that this loop does not
            // hold the name itself, and sleeps 100 ms. The loop ends only when OpenServiceIfExist
            // returns null, and any other open error throws out of it.
            while ((service = OpenServiceIfExist(scm, serviceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS)) != null)
            {
                service.Dispose();
                Thread.Sleep(100);
            }
        }

        public void Start()
        {
            // The service is started with no arguments: a count of 0 and a null vector.
            if (!StartServiceW(_handle, 0, null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void Stop()
        {
            SERVICE_STATUS status = new SERVICE_STATUS();
            // SERVICE_CONTROL_STOP only asks the service to stop, and this returns without waiting
            // for it to reach the stopped state; the returned status is not read.
            if (!ControlService(_handle, SERVICE_CONTROL_STOP, ref status))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void Delete()
        {
            // DeleteService only marks the service for deletion, and the name stays in use until
            // every handle to it is closed; WaitForDelete waits for that.
            if (!DeleteService(_handle))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public bool IsStarted()
        {
            SERVICE_STATUS status = new SERVICE_STATUS();
            if (!QueryServiceStatus(_handle, ref status))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return status.dwCurrentState == SERVICE_RUNNING;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                CloseServiceHandle(_handle);
                // Zeroing the field makes a second Dispose do nothing.
                _handle = IntPtr.Zero;
            }
        }

        #endregion

        #region advapi32

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenServiceW(IntPtr hSCManager, string lpServiceName, SERVICE_ACCESS dwDesiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateServiceW(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            SERVICE_ACCESS dwDesiredAccess, SERVICE_TYPE dwServiceType, SERVICE_START dwStartType,
            SERVICE_ERROR dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
            string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartServiceW(IntPtr hService, uint dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);

        #endregion
    }
}
