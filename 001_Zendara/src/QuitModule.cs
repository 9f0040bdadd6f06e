/*
 * Wraps a native quit module so managed code can send quit requests and learn their outcome. The
 * constructor obtains the native module and registers two delegates with it. setTimeout and
 * sendRequest forward their arguments unchanged to that module. When native code reports a result,
 * it calls one of the delegates, which dispatches to the virtual onSuccess or onFailure. The
 * finalizer destroys the native module.
 */
using System;
using System.Runtime.InteropServices;

namespace Zendara
{
  public class QuitModule : AppModule
  {
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern System.IntPtr DX_getQuitModule();
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DX_destroyQuitModule(System.IntPtr p_module);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DX_QuitModule_setSuccessFunc(System.IntPtr p_module, DX_CALLBACK p_func);

    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DX_QuitModule_setFailedFunc(System.IntPtr p_module, DX_CALLBACK p_func);
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DX_QuitModule_setTimeout(System.IntPtr p_module, int p_timeout);
    
    [DllImport("zendara_mt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DX_QuitModule_sendRequest(System.IntPtr p_module, int p_quitType);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DX_CALLBACK(System.IntPtr p_module);
    
    private System.IntPtr m_module;
    
    /// <summary>
    /// Kept in fields for the object's lifetime, because native code holds only function pointers
    /// to these delegates and the garbage collector could otherwise reclaim them while they are
    /// still called.
    /// </summary>
    private DX_CALLBACK m_successFunc;
    private DX_CALLBACK m_failedFunc;
    
    public QuitModule()
    {
      // The module pointer passed back by native code is ignored; the result always goes to this
      // instance's virtual handlers.
      m_successFunc = delegate(System.IntPtr p_module)
      {
        onSuccess();
      };
      m_failedFunc = delegate(System.IntPtr p_module)
      {
        onFailure();
      };
      
      // Native module autostarts the server.
      m_module = DX_getQuitModule();
      
      // Registration has to follow DX_getQuitModule, since both calls need the handle it returns.
      DX_QuitModule_setSuccessFunc(m_module, m_successFunc);
      DX_QuitModule_setFailedFunc(m_module, m_failedFunc);
    }
    
    ~QuitModule()
    {      
      DX_destroyQuitModule(m_module);
    }
    
    public System.IntPtr getNative()
    {
      return m_module;
    }

    public void setTimeout(int p_timeout)
    {
      DX_QuitModule_setTimeout(m_module, p_timeout);
    }
    
    public void sendRequest(int p_quitType)
    {
      DX_QuitModule_sendRequest(m_module, p_quitType);
    }
    
    /// <summary>
    /// Called with the result of a quit request; a subclass overrides them to learn it.
    /// </summary>
    protected virtual void onSuccess()
    {
    }
    
    protected virtual void onFailure()
    {
    }
  }
}
