using System.Runtime.InteropServices;
using System.Text;

namespace SystemMonitoring.Utils.Native
{
    static class NativeMethods
    {
        /// <summary>
        /// The NT device name behind a drive name such as "C:".
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryDosDeviceW")]
        public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
    }
}
