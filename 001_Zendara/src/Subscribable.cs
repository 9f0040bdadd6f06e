using System;
using System.Runtime.InteropServices;

namespace Zendara
{
  public class Subscribable // zendara::shared::Subscribable
  {
    // Native representation of a Subscribable
    internal struct Native
    {
      internal Uuid m_uuid;
      internal System.IntPtr m_type;
      internal System.IntPtr m_proxy;
      internal int m_subscribeIndex;
      internal int m_delete;
      internal int m_subscribing;
      internal int m_subscribed;
      internal int m_overwrite;
      internal ObjectsModule.ObjectsCallbackImpl m_callback;
      internal System.IntPtr m_mutex;
    }
    
    private System.IntPtr m_DX_nativePtr; // Native representation
    private ObjectType m_DX_type;
    private ObjectsModule.ObjectsCallbackImpl m_DX_subscribeCallback;

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Subscribable_subscribe(System.IntPtr p_subscribable, ref ObjectsModule.ObjectsCallbackImpl p_callback);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern System.IntPtr DX_Subscribable_new(System.IntPtr p_uuid, System.IntPtr p_type, int p_overwrite);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Subscribable_delete(System.IntPtr p_subscribable);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Subscribable_changeUuid(System.IntPtr p_subscribable, ref Uuid p_uuid);
    
    // Constructor
    public Subscribable(ObjectType p_type)
    {
      m_DX_type = p_type;
      // Native object is created with a zero uuid pointer and overwrite set to 1.
      m_DX_nativePtr = DX_Subscribable_new(System.IntPtr.Zero, p_type.m_marshalled, 1);      
    }
    
    // Destructor
    ~Subscribable()
    {
      // The finalizer frees the native object, so it must not be used after this wrapper becomes
      // unreachable.
      DX_Subscribable_delete(m_DX_nativePtr);
    }
    
    public void subscribe(ObjectsModule.ObjectCreationCallback p_callback)
    {
      ObjectsModule.ObjectsCallbackImpl.ObjCallback callback = delegate(System.IntPtr p_proxy, System.IntPtr p_token)
      {
        p_callback(Proxy.lookup(p_proxy));
      };
      
      // Stored in a field so the delegate outlives the native call and stays reachable for a later
      // callback; subscribing again replaces it.
      m_DX_subscribeCallback = new ObjectsModule.ObjectsCallbackImpl(callback);
      DX_Subscribable_subscribe(m_DX_nativePtr, ref m_DX_subscribeCallback);
    }
    
    public Uuid getUuid()
    {
      Native n = (Native)Marshal.PtrToStructure(m_DX_nativePtr, typeof(Native));
      return n.m_uuid;
    }
    
    // Return Proxy on which subscribed operations would be called (assuming state == subscribed)
    public Proxy getProxy()
    {
      Native n = (Native)Marshal.PtrToStructure(m_DX_nativePtr, typeof(Native));
      // Throws if no Proxy has been registered for the native address yet, such as before the
      // subscription completes.
      return Proxy.lookup(n.m_proxy);
    }
    
    // If called on a subscribable, assumes it becomes a new uuid and does not return a new
    // subscribable.  If called on a master,
    // creates a new master with the same type, distribution function, any save type/path/data
    // values and the given uuid, destroys the current object and subscribes to the new one.
    //        
    // The current Proxy remains valid until it is deleted by requestDelete any time after
    // changeUuid is complete.
    public void changeUuid(Uuid p_uuid)
    {
      DX_Subscribable_changeUuid(m_DX_nativePtr, ref p_uuid);
    }
    
    /*
    The next method, setOverwrite, allows us to set the overwrite flag for the object
    with the specified uuid *without* subscribing to it (this method will be called
    by an acquire where the object does not already exist, copying the original uuid and 
    type to a new Subscribable and calling setOverwrite(true) on the Subscribable which
    will then become a Master).

    Any use of setOverwrite outside of this purpose is probably bad news.
    */
    public void setOverwrite(bool p_overwrite)
    {
      // Read-modify-write of the whole native struct; only m_overwrite is changed, and any native
      // update between the read and the write is overwritten.
      Native n = (Native)Marshal.PtrToStructure(m_DX_nativePtr, typeof(Native));
      n.m_overwrite = p_overwrite ? 1 : 0;
      
      Marshal.StructureToPtr(n, m_DX_nativePtr, false);
    }
  }
}
