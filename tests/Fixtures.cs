using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The tests share one node: its masters, clients and the Proxy registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zendara.Tests
{
  // A master holding an int and the uuid of a contained object
  class Box : Object
  {
    public int m_value;
    public ObjWrapper m_contained;

    public Box(string p_path, string p_type, int p_saveType = 0) : base(p_path, NodeTest.type(p_type), p_saveType) { }

    protected override void serialize()
    {
      BinaryWriter writer = getSerializeBuffer(16);
      writer.Write(m_value);
      getContainedUuid(m_contained, writer);
    }

    protected override void deserialize(BinaryReader p_data)
    {
      m_value = p_data.ReadInt32();
    }

    public void publish(int p_value)
    {
      m_value = p_value;
      commit();
    }

    public bool commitUnserialized()
    {
      return commitSerialized();
    }

    public void method(int p_index, MethodWrapper p_method)
    {
      addMethod(p_index, p_method);
    }

    public BinaryWriter answer(int p_size)
    {
      return getMethodBuffer(p_size);
    }
  }

  class BoxProxy : Proxy
  {
    public List<int> m_values = new List<int>();
    public Uuid m_contained;

    public BoxProxy(IntPtr p_hdr) : base(p_hdr) { }

    protected override void deserialize(BinaryReader p_data)
    {
      m_values.Add(p_data.ReadInt32());
      m_contained.m_id = new int[] { p_data.ReadInt32(), p_data.ReadInt32(), p_data.ReadInt32() };
    }

    // Calls the method with the int parameters, then the uuid of p_object when there is one
    public void call(int p_index, int p_timeout, MethodResultCallback p_callback, ObjWrapper p_object, params int[] p_params)
    {
      MethodCallContext context = getMethodCallContext(4 * p_params.Length + 12);
      foreach (int param in p_params)
        context.m_params.Write(param);
      if (p_object != null)
        getParamUuid(context, p_object);
      callMethod(context, p_index, p_timeout, p_callback);
    }

    // Calls the method with no parameters and returns the name of its result
    public string call(int p_index, int p_timeout = 0)
    {
      string result = null;
      call(p_index, p_timeout, (p_proxy, p_result, p_data) => result = Definitions.Objects.c_DX_Obj_MethodResultMessages[p_result], null);
      return result;
    }
  }

  public abstract class NodeTest
  {
    // Earlier tests' objects are finalized now, not while this test uses the node.
    protected NodeTest()
    {
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }

    public static string[] type(string p_name)
    {
      return new string[] { "tests", p_name };
    }

    // Returns the Proxy, or null while the subscription waits.
    internal static BoxProxy subscribe(Subscribable p_sub)
    {
      BoxProxy proxy = null;
      p_sub.subscribe(p_proxy => proxy = (BoxProxy) p_proxy);
      return proxy;
    }

    internal static Subscribable subscribable(string p_type)
    {
      return new Subscribable(new ObjectType(type(p_type), p_hdr => new BoxProxy(p_hdr)));
    }
  }
}
