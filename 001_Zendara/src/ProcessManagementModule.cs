using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Zendara
{
  public class ProcessManagementModule : AppModule
  {
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern System.IntPtr DX_getProcessManagementModule();
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DX_destroyProcessManagementModule(System.IntPtr p_module);   
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DX_ProcessManagementModule_startClient(System.IntPtr p_module, StartParams p_params);
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DX_ProcessManagementModule_stopClient(System.IntPtr p_module, Uuid p_managedUuid);
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DX_ProcessManagementModule_stopClientInstance(System.IntPtr p_module, Uuid p_clientUuid, Uuid p_serverUuid);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DX_CALLBACK(int p_result, Uuid p_uuid);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DX_START_CALLBACK(System.IntPtr p_result);
    
    public struct StartParams
    {
      public int m_startTimeout;
      public int m_numDuplicates;
      public bool m_distribute;
      public Uuid m_targetServer;
      public string m_path;
      public string m_args;
      public int m_numArgs;
      public System.IntPtr m_token;
      public DX_START_CALLBACK m_callback;
    }
    
    public struct StartResult
    {
      public int m_result;
      public Uuid m_managedUuid;
      public System.IntPtr m_token;
    }
    
    /// <summary>
    /// Each wrapper stays here from StartClient until its result callback arrives, so it and the
    /// caller's delegate are not collected meanwhile.
    /// </summary>
    private Dictionary<CallbackWrapper, object> m_callbacks = new Dictionary<CallbackWrapper, object>();
    
    public interface StartCallback
    {
      void callback(System.IntPtr p_result);
    }
    
    /// <summary>
    /// Adapts the native start result to the caller's delegate, passing only the result code and
    /// managed uuid; the token is dropped.
    /// </summary>
    private class CallbackWrapper : StartCallback
    {
      private DX_CALLBACK m_callback;
      private ProcessManagementModule m_outer;
      internal DX_START_CALLBACK m_native;
      public CallbackWrapper(DX_CALLBACK p_callback, ProcessManagementModule p_outer)
      {
        m_callback = p_callback;
        m_outer = p_outer;
        m_native = callback;
        m_outer.m_callbacks.Add(this, null);
      }
      
      public void callback(System.IntPtr p_result)
      {
        StartResult result = (StartResult)Marshal.PtrToStructure(p_result, typeof(StartResult));

        m_callback(result.m_result, result.m_managedUuid);
        
        m_outer.m_callbacks.Remove(this);
      }
    }
    
    private System.IntPtr m_module;
    
    /// <summary>
    /// The native module is destroyed only by the finalizer.
    /// </summary>
    public ProcessManagementModule()
    {
      // Auto-starts the server.
      m_module = DX_getProcessManagementModule();
    }
    
    ~ProcessManagementModule()
    {      
      DX_destroyProcessManagementModule(m_module);
    }

    public System.IntPtr getNative()
    {
      return m_module;
    }
    
    /* StartClient - 
      
      p_path - Fully qualified directory and name referring to the location on the local 
      machine where the client to be started is located, with trailing null byte.
      
      p_args - Arguments to be argv'ed 1 ... x on the client that is being started, 
      with a null byte immediately following the end of the last argument.
      
      p_callback - Called with a success code (zendara::appmodule::status enumeration)
      and the uuid of the client on success.
    */
    public bool StartClient(string p_path, string[] p_args, DX_CALLBACK p_callback)
    {
      StartParams p = new StartParams();
      // Fixed defaults: a start timeout of 1000, one instance, distribution enabled, and an empty
      // target server uuid.
      p.m_startTimeout = 1000;
      p.m_numDuplicates = 1;
      p.m_distribute = true;
      p.m_targetServer = new Uuid();
      p.m_path = p_path;
      // A null p_args throws here before any native call.
      p.m_numArgs = p_args.GetLength(0);
      // The arguments reach native code as one string, each followed by a null byte.
      p.m_args = string.Join("\0", p_args);
      p.m_token = new System.IntPtr();
      p.m_callback = new CallbackWrapper(p_callback, this).m_native;
      
      return DX_ProcessManagementModule_startClient(m_module, p);
    }
    
    /* StopClient - 
      
      p_managedUuid - The uuid with which the managed client was created.
    */
    public bool stopClient(Uuid p_managedUuid)
    {
      return DX_ProcessManagementModule_stopClient(m_module, p_managedUuid);
    }
    
    /* StopClientInstance - 
      
      p_clientUuid - The uuid of the client instance to kill.
      
      p_serverUuid - The uuid of the server instance on which the instance is 
      running.
    */
    public bool stopClientInstance(Uuid p_clientUuid, Uuid p_serverUuid)
    {
      return DX_ProcessManagementModule_stopClientInstance(m_module, p_clientUuid, p_serverUuid);
    }
  }
}
