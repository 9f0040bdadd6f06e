using System;
using System.Runtime.InteropServices;

namespace Zendara
{
  // Names an object type by its namespace parts, as Object's constructor does, and tells the
  // runtime how to create the caller's Proxy subclass for a native proxy header
  public class ObjectType
  {
    public delegate Proxy ProxyCreator(System.IntPtr p_hdr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DX_CreateProxy(System.IntPtr p_hdr);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Native
    {
      internal System.IntPtr m_type;
      internal DX_CreateProxy m_create;
    }

    // Native representation, handed to DX_Subscribable_new
    internal System.IntPtr m_marshalled;

    // Native code holds only a function pointer to this delegate, so it is kept here
    private DX_CreateProxy m_DX_create;

    // p_creator - calls the Proxy(System.IntPtr p_hdr) constructor of the caller's subclass
    public ObjectType(string[] p_type, ProxyCreator p_creator)
    {
      m_DX_create = delegate(System.IntPtr p_hdr)
      {
        p_creator(p_hdr);
      };

      // A null-terminated array of ANSI strings, kept for the lifetime of the type
      System.IntPtr[] typePointers = new System.IntPtr[p_type.Length + 1];
      for (int i = 0; i < p_type.Length; ++i)
        typePointers[i] = Marshal.StringToCoTaskMemAnsi(p_type[i]);

      Native native = new Native();
      native.m_type = Marshal.AllocCoTaskMem(System.IntPtr.Size * typePointers.Length);
      Marshal.Copy(typePointers, 0, native.m_type, typePointers.Length);
      native.m_create = m_DX_create;

      m_marshalled = Marshal.AllocCoTaskMem(Marshal.SizeOf(native));
      Marshal.StructureToPtr(native, m_marshalled, false);
    }
  }
}
