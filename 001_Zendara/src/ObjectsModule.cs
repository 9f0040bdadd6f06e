using System;
using System.Runtime.InteropServices;

namespace Zendara
{
  public static class ObjectsModule
  {
    // Called with the Proxy once a subscription completes
    public delegate void ObjectCreationCallback(Proxy p_proxy);

    // Laid out inline in Subscribable.Native; the runtime calls m_callback with the native Proxy
    // and a token
    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectsCallbackImpl
    {
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void ObjCallback(System.IntPtr p_proxy, System.IntPtr p_token);

      internal ObjCallback m_callback;

      public ObjectsCallbackImpl(ObjCallback p_callback)
      {
        m_callback = p_callback;
      }
    }
  }
}
