/*
 * Wraps a native serial protocol object from zendara_mt.dll together with the serial port bound to
 * it. The constructor obtains the protocol handle. setPort opens a port and attaches it to that
 * handle, and getNative passes the handle on through the Protocol interface. The finalizer
 * destroys the protocol and closes the port if one was opened.
 */
using System;
using System.Runtime.InteropServices;

namespace Zendara
{
    public class SerialProtocol : Zendara.Protocol
    {
        private System.IntPtr m_protocol = System.IntPtr.Zero;
        /// <summary>
        /// Stays zero until setPort runs, so the finalizer can tell whether a port exists.
        /// </summary>
        private System.IntPtr m_port = System.IntPtr.Zero;

        public SerialProtocol()
        {
            m_protocol = DX_Client_getSerialProtocol();
        }
        ~SerialProtocol()
        {
            DX_Client_destroySerialProtocol(m_protocol);
            // A port is only closed when setPort has opened one.
            if (m_port != System.IntPtr.Zero)
            {
                DX_serialClose(m_port);
            }
        }
        public IntPtr getNative()
        {
            return m_protocol;
        }

        public void setPort(string p_port, int p_baudRate, int p_dataBits, int p_parity, int p_stopBits)
        {
            // Calling setPort again closes the earlier port before the new one is opened.
            if (m_port != System.IntPtr.Zero)
            {
                DX_serialClose(m_port);
            }
            m_port = DX_serialOpen(p_port, p_baudRate, p_dataBits, p_parity, p_stopBits);
            // The port must be opened first so that its handle can be given to the protocol.
            DX_Client_setSerialProtocolPort(m_protocol, m_port);
        }

        /// <summary>
        /// Cdecl must match how the native library exports these functions.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern System.IntPtr DX_Client_getSerialProtocol();

        [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void DX_Client_destroySerialProtocol(System.IntPtr p_protocol);

        [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void DX_Client_setSerialProtocolPort(System.IntPtr p_protocol, System.IntPtr p_port);

        [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern System.IntPtr DX_serialOpen(string p_device, int p_baudRate, int p_dataBits, int p_parity, int p_stopBits);

        [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void DX_serialClose(System.IntPtr p_port);

    }
}
