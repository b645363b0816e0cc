/*
 * Holds one file system event and a static table that maps device names such as
 * \Device\HarddiskVolume2 to drive letters. UpdateDevices fills the table from the current drives,
 * and FixPath uses it to rewrite kernel device paths into drive-letter form. RawEvent describes a
 * record from the driver: a fixed header of lengths and values, followed by variable data that
 * starts at its data field.
 */
extern alias ZetaLongPaths;
using System;
using System.Collections.Generic;
using System.Text;
using SystemMonitoring.Common;
using SystemMonitoring.Utils;
using BusinessLayer.Common.Configurations;
using System.IO;
using System.Security.AccessControl;
using PACE.Common.Logging;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.FilesystemMonitoring
{
    partial class FilesystemEvent : MonitoringEvent
    {
        private struct DeviceMapping
        {
            public string logicalVolume;
            public string device;
        }

        public EventType type;
        public string filename;
        /// <summary>
        /// Stays unset for event types other than MOVED.
        /// </summary>
        public string newfilename;    // (for rename only)
        public string copyfilename;   // (for copy only)
        public bool isDirectory;
        public long Size;
        public long OldSize;
        public string ModifyDate;
        public string OldModifyDate;

        public FileSystemSecurity NewSecurity;
        public FileSystemSecurity OldSecurity;

        #region private types & members

        public enum EventType
        {
            CREATED = 0,
            OVERWRITTEN,
            SUPERSEDED,
            WRITTEN,
            SECURITYSET,
            DELETED,
            MOVED,
        }

        /// <summary>
        /// The field order and types have to match the driver's record. The data field marks where
        /// the strings and security descriptors begin, and the length fields give their sizes.
        /// </summary>
        struct RawEvent
        {
            public uint length;
            public EventType type;
            public uint fileNameLength;
            public uint newFileNameLength;
            public uint copyFileNameLength;
            public uint newSecDescrLength;
            public uint oldSecDescrLength;
            public bool isDirectory;
            public Int64 size0;
            public Int64 size1;
            public Int64 time0;
            public Int64 time1;
            public byte data;
        }

        #endregion


        #region public methods

        /// <summary>
        /// Extra fields are added only for MOVED, WRITTEN and DELETED.
        /// </summary>
        public override string ToString()
        {
            string strEvent = type.ToString() + " FileName: " + filename;
            if (type == EventType.MOVED)
            {
                strEvent += " NewFileName: " + newfilename;
            }
            if (type == EventType.WRITTEN)
            {
                strEvent += " Size=" + Size + " OldSize=" + OldSize;
                strEvent += " ModifyDate=" + ModifyDate + " OldModifyDate=" + OldModifyDate;
            }
            if (type == EventType.DELETED)
            {
                strEvent += " Size=" + Size;
                strEvent += " ModifyDate=" + ModifyDate;
            }
            return strEvent;
        }

        /// <summary>
        /// Shared by all events. UpdateDevices appends without clearing, so later calls add
        /// duplicate entries; FixPath uses the first match.
        /// </summary>
        private static List<DeviceMapping> _deviceList = new List<DeviceMapping>();

        #endregion

        #region private methods

        public static void UpdateDevices()
        {
            var drives = DriveInfo.GetDrives();     // search all drives
            foreach (var drive in drives)
            {
                var mapping = new DeviceMapping();
                
                StringBuilder sb = new StringBuilder(250);              
                // Turns "C:\" into "C:", the form QueryDosDevice expects; sb receives the device
                // name, up to 250 characters.
                string name = drive.Name.Replace("\\", "");             // Devise Letter 
                NativeMethods.QueryDosDevice(name, sb, 250);            //Get the logical volume assigned to the device
                mapping.device = sb.ToString();                         // maping.device = Peripheral device
                mapping.logicalVolume = name;
          
                // add info in device list
                _deviceList.Add(mapping);
            }
        }

        /// <summary>
        /// Null or empty paths are accepted unchanged. With device \Device\HarddiskVolume2 mapped
        /// to C:, the path \Device\HarddiskVolume2\Windows\a.ini becomes C:\Windows\a.ini. Returns
        /// false when no mapping matches.
        /// </summary>
        static bool FixPath(ref string path)
        {
            if ((path == null) || (path == ""))
            {
                return true;
            }

            foreach (DeviceMapping mapping in _deviceList)
            {
                // The device name must end where a path segment ends, so \Device\HarddiskVolume1
                // does not take \Device\HarddiskVolume10\x.
                if (path.StartsWith(mapping.device, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == mapping.device.Length || path[mapping.device.Length] == '\\'))
                {
                    path = mapping.logicalVolume + path.Substring(mapping.device.Length);
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
