/*
 * Declares the interfaces that expose native handles and a Uuid struct laid out for native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Zendara
{
    public interface ObjWrapper
    {
        IntPtr getPtr();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Uuid
    {
        public const int size = 3;
        /// <summary>
        /// 3 ints of 4 bytes each give 12 bytes.
        /// </summary>
        public const int sizeBytes = size * sizeof(int);
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = size)]
        public int[] m_id;
    }

    public interface Protocol 
    {
        System.IntPtr getNative();
    }

    public interface AppModule
    {
        System.IntPtr getNative();
    }
}
