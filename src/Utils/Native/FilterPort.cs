/*
 * Opens a Filter Manager communication port to a minifilter by name and sends it commands of one
 * int each, reading the reply into a buffer the caller owns. The port handle is kept from the
 * constructor until Dispose closes it. A connect that does not give S_OK throws, so no instance is
 * left without a port before Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace SystemMonitoring.Utils.Native
{
    /// <summary>
    /// Backed by uint because 0x800700EA does not fit in an int; the value is cast to int only to
    /// hand it to ThrowExceptionForHR.
    /// </summary>
    enum HRESULT : uint
    {
        S_OK = 0,
        /// <summary>
        /// SendMessage hands this back instead of throwing, so the caller can see that the reply
        /// was larger than outSize.
        /// </summary>
        MORE_DATA = 0x800700EA,     // HRESULT_FROM_WIN32(ERROR_MORE_DATA)
    }

    /// <summary>
    /// A Filter Manager communication port to a minifilter driver.
    /// </summary>
    class FilterPort : IDisposable
    {
        IntPtr _port;

        public FilterPort(string portName)
        {
            // No context and no security attributes are passed, and the options are 0.
            HRESULT hr = FilterConnectCommunicationPort(portName, 0, IntPtr.Zero, 0, IntPtr.Zero, out _port);
            if (hr != HRESULT.S_OK)
            {
                Marshal.ThrowExceptionForHR((int)hr);
            }
        }

        /// <summary>
        /// The command goes as the 4-byte input. S_OK and MORE_DATA are returned, any other result
        /// throws.
        /// </summary>
        public HRESULT SendMessage(int command, IntPtr outBuffer, uint outSize, ref uint bytesReturned)
        {
            // command goes by ref, so its own four bytes serve as the input buffer with no copy
            // into unmanaged memory.
            HRESULT hr = FilterSendMessage(_port, ref command, sizeof(int), outBuffer, outSize, out bytesReturned);
            if (hr != HRESULT.S_OK && hr != HRESULT.MORE_DATA)
            {
                Marshal.ThrowExceptionForHR((int)hr);
            }
            return hr;
        }

        public void Dispose()
        {
            if (_port != IntPtr.Zero)
            {
                CloseHandle(_port);
                // Zeroing the field makes a second Dispose do nothing.
                _port = IntPtr.Zero;
            }
        }

        [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
        static extern HRESULT FilterConnectCommunicationPort(string lpPortName, uint dwOptions, IntPtr lpContext,
            ushort wSizeOfContext, IntPtr lpSecurityAttributes, out IntPtr hPort);

        [DllImport("fltlib.dll")]
        static extern HRESULT FilterSendMessage(IntPtr hPort, ref int lpInBuffer, uint dwInBufferSize,
            IntPtr lpOutBuffer, uint dwOutBufferSize, out uint lpBytesReturned);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
    }
}
