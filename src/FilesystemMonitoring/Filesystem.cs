/*
 * File system filter driver that builds on Driver's service install. It adds the registry values
 * for a filter instance (group, tag, a FltMgr dependency, an altitude) and driver parameters for
 * ini-style files: a directory, a size limit and extensions. It opens a communication port on Load
 * and sends Start, Stop and GetEvents commands over it. The required order is Install, then Load,
 * which opens the port, then StartMonitoring, which uses the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SystemMonitoring.Common;
using SystemMonitoring.Utils;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.FilesystemMonitoring
{
    class Filesystem : Driver
    {
        #region private types & members

        /// <summary>
        /// The numeric values 0, 1 and 2 are the command codes sent to the driver, so the order of
        /// members matters.
        /// </summary>
        enum PortCommands
        {
            Start,
            Stop,
            GetEvents,
        }

        public uint MaxIniFileSize;
        public string IniFilesPath;

        /// <summary>
        /// Hard-codes the same name the constructor gives _serviceName, so changing one means
        /// changing the other.
        /// </summary>
        const string _regKeyPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\msigfsm\";
        const int _serviceTag = 4;
        const string _serviceGroup = "FSFilter Activity Monitor";
        /// <summary>
        /// Splitting on '\n' gives { "FltMgr", "" }, so the multi-string value ends with an empty
        /// entry.
        /// </summary>
        const string _serviceDependOnService = "FltMgr\n";
        const string _serviceInstanceName = "1";
        const string _serviceInstanceAltitude = "360000";
        const int _serviceInstanceFlags = 0;

        /// <summary>
        /// Must match the port name the driver exposes, or FilterPort fails in Load.
        /// </summary>
        const string _portName = "\\msigfsm_port";

        public List<string> IniFilesExts = new List<string>();

        FilterPort _port;

        #endregion


        #region public methods

        public Filesystem(MonitoringEventsQueue eventQueue)
            : base(eventQueue)
        {
            _serviceName = "msigfsm";
            _sysName = _serviceName + ".sys";
            _serviceType = SERVICE_TYPE.SERVICE_FILE_SYSTEM_DRIVER;

            MaxIniFileSize = 0x10000;
            // GetTempPath ends with a separator, so this becomes the temp folder plus
            // msigfsm_ini_files.
            IniFilesPath = Path.GetTempPath() + "msigfsm_ini_files";
            IniFilesExts.Add("ini");
            IniFilesExts.Add("url");
            IniFilesExts.Add("inf");
        }

        ~Filesystem()
        {
            Dispose();
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion
     

        #region protected methods

        /// <summary>
        /// Refreshes the drive-to-device map each time the thread starts, so FilesystemEvent can
        /// turn device paths into drive-letter paths.
        /// </summary>
        protected override void MonitoringProc()
        {
            FilesystemEvent.UpdateDevices();

            PollPort(_port, (int)PortCommands.GetEvents, () => new FilesystemEvent());
        }

        protected override void Install()
        {
            // Creates service using SCM - loaded on Driver with "_serviceName"
            base.Install();

            try
            {
                // base.Install has already created the service key; Registry.SetValue creates any
                // subkeys that are missing.
                Registry.SetValue(_regKeyPath, "Tag", _serviceTag, RegistryValueKind.DWord);
                Registry.SetValue(_regKeyPath, "Group", _serviceGroup, RegistryValueKind.String);
                Registry.SetValue(_regKeyPath, "DependOnService", _serviceDependOnService.Split('\n'), RegistryValueKind.MultiString);

                Registry.SetValue(_regKeyPath + "\\Instances\\", "DefaultInstance", _serviceInstanceName, RegistryValueKind.String);
                Registry.SetValue(_regKeyPath + "\\Instances\\" + _serviceInstanceName, "Altitude", _serviceInstanceAltitude, RegistryValueKind.String);
                Registry.SetValue(_regKeyPath + "\\Instances\\" + _serviceInstanceName, "Flags", _serviceInstanceFlags, RegistryValueKind.DWord);
                // Driver Parameters
                StringBuilder sb = new StringBuilder(250);
                // Takes the first two characters, for example "C:", so IniFilesPath must start
                // with a drive letter. QueryDosDevice maps it to something like
                // \Device\HarddiskVolume2, and the rest of the path is appended after it.
                string drive = IniFilesPath.Substring(0, 2); // Devise Letter 
                //Get the logical volume assigned to the device
                NativeMethods.QueryDosDevice(drive, sb, 250);
                // Change name for devise
                string devicePath = sb.ToString() + IniFilesPath.Substring(2);
                // Extensions
                string exts = String.Join(";", IniFilesExts.ToArray());

                // The folder is recreated empty on every install; any earlier contents are lost.
                if (Directory.Exists(IniFilesPath)) { Directory.Delete(IniFilesPath, true); }
                Directory.CreateDirectory(IniFilesPath);
                // Write drivers parameters
                Registry.SetValue(_regKeyPath, "MaxIniFileSize", MaxIniFileSize, RegistryValueKind.DWord);
                // The directory is written in device form, for example
                // \Device\HarddiskVolume2\...\msigfsm_ini_files. The extensions list becomes
                // "ini;url;inf".
                Registry.SetValue(_regKeyPath, "IniFilesDir", devicePath, RegistryValueKind.String);
                Registry.SetValue(_regKeyPath, "IniFilesExt", exts, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException(this.GetType().Name + ": Installing driver failed (setting registry values)", ex);
            }
        }

        protected override void Load()
        {
            base.Load();
            
            try
            {
                // Opened only after base.Load has started the service. If it fails, _loaded is
                // still true, so Dispose stops the service.
                _port = new FilterPort(_portName);
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException(this.GetType().Name + ": Opening port failed", ex);
            }
        }

        /// <summary>
        /// The port is closed before the service is stopped. If closing throws, base.Unload is
        /// skipped and _loaded stays set.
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

        /// <summary>
        /// The flag is set only after the Start command has been sent, so a failed send leaves
        /// monitoring marked as not started.
        /// </summary>
        protected override void StartMonitoring()
        {
            if (_startedMonitoring)
            {
                throw new SystemMonitoringException("Already started");
            }

            uint unused = 0;
            // The command carries no buffer; the returned byte count is ignored.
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
            // Sent while the port is still open, which Unload keeps true by being the later step.
            _port.SendMessage((int)PortCommands.Stop, IntPtr.Zero, 0, ref unused);

            base.StopMonitoring();
        }

        #endregion

    }
}
