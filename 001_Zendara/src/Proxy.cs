using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zendara
{
  public abstract class Proxy : ObjWrapper // zendara::shared::Proxy
  {
    ////////////////////////////////////////////////////////////////////////
    //
    // Native interface methods
    //
    ////////////////////////////////////////////////////////////////////////

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_addStateChangeCallback(System.IntPtr p_proxy, Native.ProxyCallback p_callback);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_addDeletionCallback(System.IntPtr p_proxy, Native.ProxyCallback p_callback);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_init(System.IntPtr p_proxy, System.IntPtr p_hdr);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_destroy(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_lock(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_unlock(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_requestDelete(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_ignore(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_unignore(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_addOrphanCallback(System.IntPtr p_proxy, Native.ProxyCallback p_callback);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_addAdoptionCallback(System.IntPtr p_proxy, Native.ProxyCallback p_callback);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern void DX_Proxy_parseType(System.IntPtr p_proxy);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern System.IntPtr DX_Proxy_getMethodCallBuffer(System.IntPtr p_proxy, int p_size);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_callMethod(System.IntPtr p_proxy, int p_methodIndex, System.IntPtr p_handler, int p_timeout);
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_getParamUuid(System.IntPtr p_proxy, System.IntPtr p_param, System.IntPtr p_dest, ref System.IntPtr p_manager);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DX_Proxy_callMethodLater(System.IntPtr p_proxy, int p_methodIndex, System.IntPtr p_handler, int p_timeout, System.IntPtr p_paramUuidManager);

    // Result codes for remote method calls through a Proxy
    public const int methodSuccess = 0;
    public const int methodTimeout = 1;
    public const int methodDenied = 2;
    public const int methodUndelivered = 3;

    ////////////////////////////////////////////////////////////////////////
    //
    // Delegates
    //
    ////////////////////////////////////////////////////////////////////////

    public delegate void ProxyCallback(Proxy p_proxy);

    protected abstract void deserialize(BinaryReader p_data);

    public delegate void MethodResultCallback(Proxy p_proxy, int p_result, System.IO.BinaryReader p_data);

    ////////////////////////////////////////////////////////////////////////
    //
    // Extras structure, contains type and metadata information
    //
    ////////////////////////////////////////////////////////////////////////

    public struct Extras
    {
      internal int m_saveType;
      internal string m_path;
      internal int m_pathLength;
      internal int m_typeLength;
      internal System.IntPtr m_type;
      internal System.IntPtr m_metadata;
      internal int m_metadataLength;
      internal int m_orphan;
    }

    ////////////////////////////////////////////////////////////////////////
    //
    // Native representation of a Proxy, as laid out in memory to
    // interface with a native client or server
    //
    ////////////////////////////////////////////////////////////////////////

    internal struct Native
    {
      internal Uuid m_uuid;
      internal int m_isProxy;
      internal System.IntPtr m_userData;
      internal DeserializeCallback m_deserialize;
      internal ProxyCallback m_destroy;
      internal System.IntPtr m_typeData;
      internal System.IntPtr m_changeHandler;
      internal System.IntPtr m_deletionHandler;
      internal int m_lastCompletedIndex;
      internal int m_gotIndex;
      internal System.IntPtr m_extrasPtr;

      // Methods
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void DeserializeCallback(System.IntPtr p_proxy, System.IntPtr p_data, int p_size);
      
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void ProxyCallback(System.IntPtr p_proxy);
    }

    ////////////////////////////////////////////////////////////////////////
    //
    // Member data
    //
    ////////////////////////////////////////////////////////////////////////


    // Native representation
    internal Native m_DX_native;

    // Pointer to native representation
    internal System.IntPtr m_DX_nativePtr;

    // Address of this class that can be recreated from a native Proxy address
    // in a callback.
    internal static Dictionary<System.IntPtr, Proxy> ms_DX_registered = new Dictionary<System.IntPtr, Proxy>();

    // The native Proxy class does not store the addresses of the C# callbacks
    // provided in addStateChangeCallback, so storing them here is necessary.
    internal List<CallbackImpl> m_DX_callbacks = new List<CallbackImpl>();
    
    private static Native.DeserializeCallback ms_DX_deserializeCallback;

    ////////////////////////////////////////////////////////////////////////
    //
    // Constructors and Destructors
    //
    ////////////////////////////////////////////////////////////////////////
      
    // Constructor: all Proxy objects should be created by the Subscribe or
    // Acquire methods on Subscribable and Master objects
    //
    // p_hdr - pointer to an instance of the native Proxy class
    public Proxy(System.IntPtr p_hdr)
    {
      m_DX_native = new Native();    
      // Native code calls back with the native address, so the managed Proxy is found through the
      // registry; a pointer not registered makes lookup throw KeyNotFoundException.
      m_DX_native.m_deserialize = delegate(System.IntPtr p_proxy, System.IntPtr p_data, int p_size)
      {
        Proxy proxy = Proxy.lookup(p_proxy);
        proxy.deserialize(new BinaryReader(new IntPtrStream(p_data, p_size)));
      };
      // Runs when native code destroys the object: native teardown first, then the registry entry
      // is removed so later lookups of this address fail.
      m_DX_native.m_destroy = delegate(System.IntPtr p_proxy)
      {
        DX_Proxy_destroy(m_DX_nativePtr);
        Proxy.unregister(p_proxy);
      };
      
      // The native struct lives in CoTaskMem so its address stays fixed for native code; the
      // finalizer frees it.
      m_DX_nativePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(m_DX_native));
      
      // Order matters: write() copies the delegates out before DX_Proxy_init fills in native
      // fields, and read() then pulls those fields back into m_DX_native.
      write();
      DX_Proxy_init(m_DX_nativePtr, p_hdr);
      read();
      // Registration comes last, so a callback fired inside DX_Proxy_init cannot find this Proxy
      // yet.
      register(this);
    }
    
    private static void register(Proxy p_proxy)
    {
      // Dictionary.Add throws if the same native address is already registered.
      ms_DX_registered.Add(p_proxy.m_DX_nativePtr, p_proxy);
    }
     
    private static void unregister(System.IntPtr p_obj)
    {
      ms_DX_registered.Remove(p_obj);
    }
    
    internal static Proxy lookup(System.IntPtr p_obj)
    {
      return ms_DX_registered[p_obj];
    }
    
    public System.IntPtr getPtr()
    {
      return m_DX_nativePtr;
    }

    // Destructor: frees unmanaged memory
    ~Proxy()
    {      
      Marshal.FreeCoTaskMem(m_DX_nativePtr);
    }
    
    private void write()
    {
      Marshal.StructureToPtr(m_DX_native, m_DX_nativePtr, false);
    }
    
    private void read()
    {
      m_DX_native = (Native)Marshal.PtrToStructure(m_DX_nativePtr, typeof(Native));
    }

    ////////////////////////////////////////////////////////////////////////
    //
    // Callback registration methods
    //
    ////////////////////////////////////////////////////////////////////////

    // Registers a callback with this Proxy when its client calls
    // setState(stateActive)
    public void addStateChangeCallback(ProxyCallback p_callback)
    {
      CallbackImpl call = new CallbackImpl(p_callback);
      m_DX_callbacks.Add(call);
      // The CallbackImpl is held in m_DX_callbacks, and this Proxy in the registry until native
      // code destroys it, so the garbage collector does not reclaim the delegate that native code
      // keeps calling.
      DX_Proxy_addStateChangeCallback(m_DX_nativePtr, call.m_nativeCallback);
    }

    // Registers a callback with this Proxy when it calls requestDelete, if 
    // overwrite options are set and it is overwritten, if the distribution
    // function is dynamic and it returns servers which it should be removed
    // from, or if it is a Master and has no subscribers
    public void addDeletionCallback(ProxyCallback p_callback)
    {
      CallbackImpl call = new CallbackImpl(p_callback);
      m_DX_callbacks.Add(call);
      DX_Proxy_addDeletionCallback(m_DX_nativePtr, call.m_nativeCallback);
    }

    // Locks this Proxy's mutex
    public void Lock()
    {
      DX_Proxy_lock(m_DX_nativePtr);
    }

    // Unlocks this Proxy's mutex
    public void Unlock()
    {
      DX_Proxy_unlock(m_DX_nativePtr);
    }

    // Requests that the native representation of this object be deleted
    // along with any child objects (Proxies this Proxy creates or subscribes
    // to)
    public void requestDelete()
    {
      DX_Proxy_requestDelete(m_DX_nativePtr);
    }

    // Prevents retries for a method once the method timeout has elapsed
    public void ignore()
    {
      DX_Proxy_ignore(m_DX_nativePtr);
    }
    
    // Allows retries of a method any number of times within the method
    // timeout when the call returns failed or is undelivered
    public void unignore()
    {
      DX_Proxy_unignore(m_DX_nativePtr);
    }

    // Registers a callback to be called when this Proxy is orphaned, which is
    // when it is last disconnected from the rest of its cluster
    public void addOrphanCallback(ProxyCallback p_callback)
    {
      CallbackImpl call = new CallbackImpl(p_callback);
      m_DX_callbacks.Add(call);
      DX_Proxy_addOrphanCallback(m_DX_nativePtr, call.m_nativeCallback);
    }

    // Registers a callback to be called when this Proxy is adopted, which is
    // when it is the root master replacing another one that left the cluster
    public void addAdoptionCallback(ProxyCallback p_callback)
    {
      CallbackImpl call = new CallbackImpl(p_callback);
      m_DX_callbacks.Add(call);
      DX_Proxy_addAdoptionCallback(m_DX_nativePtr, call.m_nativeCallback);
    }

    ////////////////////////////////////////////////////////////////////////
    //
    // Getter and setter methods
    //
    ////////////////////////////////////////////////////////////////////////


    // Returns the uuid of the object this Proxy represents.
    public Uuid getUuid()
    {
      // Native code may update the uuid after construction, so the struct is re-read before
      // returning it.
      read();
      return m_DX_native.m_uuid;
    }
        
    // Returns the save type this copy of the object has
    public int getSaveType()
    {
      // Read directly from m_extrasPtr as cached by the last read(); the extras block itself is
      // re-marshalled on every call.
      Extras extras = (Extras)System.Runtime.InteropServices.Marshal.PtrToStructure(m_DX_native.m_extrasPtr, typeof(Extras));
      return extras.m_saveType;
    }
    
    // Returns true if the object is orphaned, meaning it has left the cluster
    // but not been deleted yet
    public bool isOrphan()
    {
      Extras extras = (Extras)System.Runtime.InteropServices.Marshal.PtrToStructure(m_DX_native.m_extrasPtr, typeof(Extras));
      return extras.m_orphan != 0;
    }
    
    // Returns the path of a file saved on a local disk which this object can
    // be restored from if its save type is saveAssisted
    public string getPath()
    {
      Extras extras = (Extras)System.Runtime.InteropServices.Marshal.PtrToStructure(m_DX_native.m_extrasPtr, typeof(Extras));
      return extras.m_path;
    }
    
    // Returns the namespace parts of the type of this object
    public List<string> getType()
    {
      // The type string must be parsed natively before m_type holds the pointer array read below.
      DX_Proxy_parseType(m_DX_nativePtr);
      
      Extras extras = (Extras)System.Runtime.InteropServices.Marshal.PtrToStructure(m_DX_native.m_extrasPtr, typeof(Extras));
      
      List<string> list = new List<string>();
      int i = 0;
      System.IntPtr ptr;
      // m_type is a null-terminated array of string pointers; an array whose first entry is null
      // gives an empty list.
      do
      {
        ptr = Marshal.ReadIntPtr(extras.m_type, i * Marshal.SizeOf(typeof(System.IntPtr)));
        ++i;
        if (ptr != System.IntPtr.Zero)
          list.Add(Marshal.PtrToStringAuto(ptr));
      } while (ptr != System.IntPtr.Zero);
      
      return list;
    }
    
    // Returns binary data describing the type of this object
    public byte[] getMetadata()
    {
      Extras extras = (Extras)System.Runtime.InteropServices.Marshal.PtrToStructure(m_DX_native.m_extrasPtr, typeof(Extras));
      byte[] bytes = new byte[extras.m_metadataLength];
      Marshal.Copy(extras.m_metadata, bytes, 0, extras.m_metadataLength);
      return bytes;
    }
    
    // Gets a byte buffer of a certain size to pass method call parameters through
    protected MethodCallContext getMethodCallContext(int p_size)
    {
      System.IntPtr ptr = DX_Proxy_getMethodCallBuffer(m_DX_nativePtr, p_size);
      return new MethodCallContext(ptr, p_size);      
    }
    
    public class MethodCallContext
    {
      public System.IO.BinaryWriter m_params;
      public IntPtrStream m_stream;
      internal System.IntPtr m_ptr;
      internal System.IntPtr m_paramUuidManager;
      
      internal MethodCallContext(System.IntPtr p_ptr, int p_size)
      {
        m_ptr = p_ptr;
        m_paramUuidManager = System.IntPtr.Zero;
        m_stream = new IntPtrStream(m_ptr, p_size);
        m_params = new System.IO.BinaryWriter(m_stream);
      }
    }
    
    /// <summary>
    /// Writes the parameter's uuid straight into the call buffer at the current stream position,
    /// then skips 12 bytes past it.
    /// </summary>
    protected void getParamUuid<T>(MethodCallContext p_context, T p_param) where T : ObjWrapper
    {
      DX_Proxy_getParamUuid(m_DX_nativePtr, p_param.getPtr(), new System.IntPtr(p_context.m_ptr.ToInt64() + p_context.m_stream.Position), ref p_context.m_paramUuidManager);
      p_context.m_stream.Seek(Uuid.sizeBytes, System.IO.SeekOrigin.Current);
    }
    
    protected void callMethod(MethodCallContext p_context, int p_methodIndex, int p_timeout, MethodResultCallback p_callback)
    {
      // Created on the heap so we can marshal cached structs to native code on demand
      MethodCallInfo info = new MethodCallInfo(this, p_callback);
      
      // A non-zero manager means at least one object parameter was added through getParamUuid, so
      // the call goes through the deferred path that takes the manager.
      if (p_context.m_paramUuidManager != System.IntPtr.Zero)
        DX_Proxy_callMethodLater(m_DX_nativePtr, p_methodIndex, info.m_marshalled, p_timeout, p_context.m_paramUuidManager);
      else
        DX_Proxy_callMethod(m_DX_nativePtr, p_methodIndex, info.m_marshalled, p_timeout);
    }

    ////////////////////////////////////////////////////////////////////////
    //
    // Callback implementation structures
    //
    ////////////////////////////////////////////////////////////////////////


    // Acts as a proxy for callbacks, required because the native callback
    // libraries do not store the actual addresses of callbacks, just
    // pointers to instances of this class as user data
    internal class CallbackImpl
    {
      private ProxyCallback m_callback;
      internal Native.ProxyCallback m_nativeCallback;
      
      internal CallbackImpl(ProxyCallback p_callback)
      {
        m_callback = p_callback;
        m_nativeCallback = new Native.ProxyCallback(callback);
      }
      
      private void callback(System.IntPtr p_proxy)
      {
        Proxy proxy = Proxy.lookup(p_proxy);
        m_callback(proxy);
      }
    }
    
    // Struct laid out on the heap to pass as user data to DX_Proxy_callMethod
    internal struct MethodResultHandler
    {
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void WrapperFunc(System.IntPtr p_proxy, System.IntPtr p_result, System.IntPtr p_handler);
      
      private WrapperFunc wrapperFunc;
      private System.IntPtr handlerFunc;
      private System.IntPtr m_data;
      
      internal MethodResultHandler(WrapperFunc p_func)
      {
        wrapperFunc = p_func;
        handlerFunc = System.IntPtr.Zero;
        m_data = System.IntPtr.Zero;
      }
    }
    
    // Data for callMethod which stores a callback
    internal class MethodCallInfo
    {
      /// <summary>
      /// The handler struct is marshalled into CoTaskMem so native code holds a fixed address;
      /// ms_cache keeps this object, and so its delegate and that memory, alive until the result
      /// arrives.
      /// </summary>
      internal MethodCallInfo(Proxy p_proxy, MethodResultCallback p_callback)
      {
        m_callback = p_callback;
        m_proxy = p_proxy;
      
        m_wrapperFunc = handleResult;
        MethodResultHandler handler = new MethodResultHandler(m_wrapperFunc);
        m_marshalled = Marshal.AllocCoTaskMem(Marshal.SizeOf(handler));
        Marshal.StructureToPtr(handler, m_marshalled, false);
        ms_cache.Add(this, null);
      }
      
      internal static Dictionary<MethodCallInfo, object> ms_cache = new Dictionary<MethodCallInfo, object>();
      
      ~MethodCallInfo()
      {
        Marshal.FreeCoTaskMem(m_marshalled);
      }
      
      /// <summary>
      /// The result block starts with its total size; the result code sits in the 4 bytes before
      /// offset 56 and the payload starts at 56. For example, size 80 gives a 24-byte payload.
      /// </summary>
      internal void handleResult(System.IntPtr p_proxy, System.IntPtr p_result, System.IntPtr p_handler)
      {
        // Result data is passed here as a void* that we must cast to a struct in C#
        int size = Marshal.ReadInt32(p_result);
        int offset = 56;
        int result = Marshal.ReadInt32(p_result, offset - 4);
        System.IntPtr start = new System.IntPtr(p_result.ToInt64() + offset);
        
        BinaryReader stream = new BinaryReader(new IntPtrStream(start, size - offset));
        m_callback(m_proxy, result, stream);
        // Removing the cache entry lets the finalizer free m_marshalled; a result that never
        // arrives keeps this entry forever.
        ms_cache.Remove(this);
      }
      
      private MethodResultCallback m_callback;
      private Proxy m_proxy;
      // Native code holds only a function pointer to this delegate, so it is kept here
      private MethodResultHandler.WrapperFunc m_wrapperFunc;
      internal System.IntPtr m_marshalled;
    }
  }
}
