using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Base of the events that the drivers read and the events queues hand on.
    /// </summary>
    abstract class MonitoringEvent
    {
        #region public methods

        /// <summary>
        /// Reads the driver record at offset and moves offset on by its length; false skips it.
        /// </summary>
        public abstract bool GetFromData(IntPtr buffer, ref uint offset);

        #endregion

        #region protected methods

        /// <summary>
        /// Reads a UTF-16 string without terminator from a driver record and moves data past it;
        /// null for length 0.
        /// </summary>
        protected static unsafe string ReadString(ref byte* data, uint length)
        {
            string str = (length == 0) ? null : new string((char*)data, 0, (int)length / 2);
            data += length;
            return str;
        }

        /// <summary>
        /// Reads a self-relative security descriptor into security and moves data past it; null
        /// for length 0.
        /// </summary>
        protected static unsafe T ReadSecurity<T>(ref byte* data, uint length, T security) where T : ObjectSecurity
        {
            if (length == 0)
            {
                return null;
            }
            byte[] descriptor = new byte[length];
            Marshal.Copy((IntPtr)data, descriptor, 0, (int)length);
            data += length;
            security.SetSecurityDescriptorBinaryForm(descriptor);
            return security;
        }

        #endregion
    }
}
