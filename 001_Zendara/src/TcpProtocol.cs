/*
 * Wraps a native TCP protocol object from zendara_mt.dll. The constructor obtains its handle,
 * addTarget sends target strings to it, and getNative exposes it through Protocol. The finalizer
 * destroys it.
 */
using System;
using System.Runtime.InteropServices;

namespace Zendara
{
    public class TcpProtocol : Zendara.Protocol
    {
        private System.IntPtr m_protocol;

        public TcpProtocol()
        {
            m_protocol = DX_Client_getTcpProtocol();
        }
        ~TcpProtocol()
        {
            DX_Client_destroyTcpProtocol(m_protocol);
        }
        public IntPtr getNative()
        {
            return m_protocol;
        }

         /// <summary>
         /// Each call forwards one target string to the native protocol, so several calls add
         /// several targets.
         /// </summary>
         public void addTarget(string p_target)
         {
             DX_Client_addTcpProtocolTarget(m_protocol, p_target);
         }

         [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
         public static extern System.IntPtr DX_Client_getTcpProtocol();

         [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
         public static extern void DX_Client_destroyTcpProtocol(System.IntPtr p_protocol);

         [System.Runtime.InteropServices.DllImport("zendara_mt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
         public static extern void DX_Client_addTcpProtocolTarget(System.IntPtr p_protocol, string p_target);
    }
}
