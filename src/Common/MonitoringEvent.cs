using System;
using System.Runtime.InteropServices;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Base of the events that the drivers read and the events queues hand on.
    /// </summary>
    abstract class MonitoringEvent
    {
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
        /// Reads length bytes and moves data past them; null for length 0.
        /// </summary>
        protected static unsafe byte[] ReadBytes(ref byte* data, uint length)
        {
            if (length == 0)
            {
                return null;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy((IntPtr)data, bytes, 0, (int)length);
            data += length;
            return bytes;
        }

        #endregion
    }
}
