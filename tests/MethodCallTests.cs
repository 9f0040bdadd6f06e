/*
 * Tests calls from a proxy to its master's methods: passing parameters, answer buffers and each
 * kind of result. The result callback runs before `BoxProxy.call` returns, which the string
 * overload relies on when it returns the result name.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Zendara.Tests
{
  public class MethodCallTests : NodeTest
  {
    [Fact]
    public void MasterAnswersFromTheParameters()
    {
      Box master = new Box("/calls", "Calls");
      Box other = new Box("/other", "Other");
      int[] paramUuid = null;
      // Reads the parameters in the order `BoxProxy.call` writes them: the int parameters, then
      // the three ints of the uuid.
      master.method(0, p_params => {
        int sum = p_params.ReadInt32() + p_params.ReadInt32();
        paramUuid = new int[] { p_params.ReadInt32(), p_params.ReadInt32(), p_params.ReadInt32() };
        master.answer(4).Write(sum);
        return true;
      });
      master.publish(0);
      BoxProxy proxy = subscribe(subscribable("Calls"));

      int result = -1, sum = 0;
      // Parameters 6 and 7 give an answer of 13, and `other`'s uuid arrives as the third
      // parameter.
      proxy.call(0, 1000, (p_proxy, p_result, p_data) => {
        result = p_result;
        sum = p_data.ReadInt32();
      }, other, 6, 7);

      Assert.Equal(Proxy.methodSuccess, result);
      Assert.Equal(13, sum);
      Assert.Equal(other.getUuid().m_id, paramUuid);
    }

    [Fact]
    public void ResultArrivesAfterACollection()
    {
      Box master = new Box("/collecting", "Collecting");
      // A collection during the handler must not stop the result from reaching the caller.
      master.method(0, p_params => {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        return true;
      });
      master.publish(0);
      Assert.Equal("success", subscribe(subscribable("Collecting")).call(0));
    }

    [Fact]
    public void DeniedAndUndeliveredCalls()
    {
      Box master = new Box("/refusing", "Refusing");
      master.method(0, p_params => false);
      master.publish(0);
      BoxProxy proxy = subscribe(subscribable("Refusing"));

      // A handler returning false gives "denied"; index 1 has no handler, so that call is
      // "undelivered".
      Assert.Equal("denied", proxy.call(0));
      Assert.Equal("undelivered", proxy.call(1));
      proxy.requestDelete();
      // Once the proxy has asked to be deleted, even the registered method is "undelivered".
      Assert.Equal("undelivered", proxy.call(0));
    }

    [Fact]
    public void UnignoredCallsRetryUntilTheirTimeout()
    {
      Box master = new Box("/retrying", "Retrying");
      int attempts = 0;
      // Denies only the first attempt: attempts becomes 1 (false), then 2 (true).
      master.method(0, p_params => ++attempts > 1);
      master.method(1, p_params => false);
      master.publish(0);
      BoxProxy proxy = subscribe(subscribable("Retrying"));

      Assert.Equal("denied", proxy.call(0, 1000));
      // Before `unignore` a denial is final. After it, a denied call is retried until it succeeds,
      // so the second attempt here succeeds.
      proxy.unignore();
      Assert.Equal("success", proxy.call(0, 1000));
      Assert.Equal(2, attempts);

      Stopwatch watch = Stopwatch.StartNew();
      // Method 1 always denies, so retries go on until the 200 ms timeout; the elapsed time must
      // be between 200 and 2000 ms.
      Assert.Equal("timeout", proxy.call(1, 200));
      Assert.InRange(watch.ElapsedMilliseconds, 200, 2000);
    }
  }
}
