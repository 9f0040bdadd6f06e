using System;
using System.IO;
using Zendara;

// A master object: it publishes its temperature and offers one method
class Thermostat : Zendara.Object
{
  public int m_temperature;

  public Thermostat() : base("/house/thermostat", new[] { "example", "Thermostat" }, Zendara.Object.unsaved)
  {
    // Method 0 raises the temperature by its parameter and answers with the new one
    addMethod(0, p_params => {
      m_temperature += p_params.ReadInt32();
      getMethodBuffer(4).Write(m_temperature);
      return true;
    });
  }

  protected override void serialize()
  {
    getSerializeBuffer(4).Write(m_temperature);
  }

  protected override void deserialize(BinaryReader p_data)
  {
    m_temperature = p_data.ReadInt32();
  }
}

// A subscriber's copy of the thermostat
class ThermostatProxy : Proxy
{
  public ThermostatProxy(IntPtr p_hdr) : base(p_hdr) { }

  protected override void deserialize(BinaryReader p_data)
  {
    Console.WriteLine("subscriber sees " + p_data.ReadInt32() + " degrees");
  }

  public void raise(int p_degrees)
  {
    MethodCallContext context = getMethodCallContext(4);
    context.m_params.Write(p_degrees);
    callMethod(context, 0, 1000, (p_proxy, p_result, p_answer) =>
      Console.WriteLine("raise(" + p_degrees + "): " + Zendara.Definitions.Objects.c_DX_Obj_MethodResultMessages[p_result]
        + ", now " + p_answer.ReadInt32() + " degrees"));
  }
}

static class Program
{
  static void Main()
  {
    // The subscription waits until a thermostat commits its first state.
    ObjectType type = new ObjectType(new[] { "example", "Thermostat" }, p_hdr => new ThermostatProxy(p_hdr));
    Subscribable subscribable = new Subscribable(type);
    ThermostatProxy proxy = null;
    subscribable.subscribe(p_proxy => proxy = (ThermostatProxy) p_proxy);

    Thermostat thermostat = new Thermostat();
    thermostat.m_temperature = 19;
    thermostat.commit();
    thermostat.m_temperature = 21;
    thermostat.commit();

    proxy.raise(2);
  }
}
