/*
 * Tests how committed state reaches subscribers. A proxy receives states committed before and
 * after it subscribes, a subscription waits for the first commit of a matching object, and
 * `changeUuid` chooses one object among masters of the same type.
 */
using Xunit;

namespace Zendara.Tests
{
  public class PublishSubscribeTests : NodeTest
  {
    [Fact]
    public void CommittedStatesReachTheSubscribersProxy()
    {
      // Cached save type and metadata are set before the first commit; the proxy reports both
      // back.
      Box master = new Box("/publish", "Publish", Object.cached);
      master.setMetadata(new byte[] { 7, 8 });
      int changes = 0;
      master.setSubscriptionChangeHandler(p_object => ++changes);
      // Committed before anyone subscribes, yet the proxy receives it as its first state, then 2.
      master.publish(1);

      Subscribable sub = subscribable("Publish");
      BoxProxy proxy = subscribe(sub);
      master.publish(2);

      Assert.Equal(new[] { 1, 2 }, proxy.m_values);
      // The subscription hands back the same proxy instance that the subscribe callback received.
      Assert.Same(proxy, sub.getProxy());
      Assert.Equal(master.getUuid().m_id, proxy.getUuid().m_id);
      Assert.Equal(master.getUuid().m_id, sub.getUuid().m_id);
      Assert.Equal(type("Publish"), proxy.getType());
      Assert.Equal("/publish", proxy.getPath());
      Assert.Equal(Object.cached, proxy.getSaveType());
      Assert.Equal(new byte[] { 7, 8 }, proxy.getMetadata());
      Assert.Equal(1u, master.getNumSubscribers());
      Assert.Equal(1, changes);
    }

    [Fact]
    public void SubscriptionWaitsForTheFirstCommitOfItsObject()
    {
      BoxProxy proxy = null;
      Subscribable sub = subscribable("Waiting");
      sub.subscribe(p_proxy => proxy = (BoxProxy) p_proxy);
      Assert.Null(proxy);

      Box master = new Box("/waiting", "Waiting");
      // Constructing a master is not enough; the callback waits for its first commit.
      Assert.Null(proxy);
      master.publish(3);

      Assert.Equal(new[] { 3 }, proxy.m_values);
      // With no metadata set, the proxy reports an empty array, not null.
      Assert.Empty(proxy.getMetadata());
    }

    [Fact]
    public void SubscriptionByUuidPicksThatObject()
    {
      Box first = new Box("/first", "Pair");
      Box second = new Box("/second", "Pair");
      // The first box serializes the second's uuid, which arrives in `firstProxy.m_contained`.
      first.m_contained = second;
      first.publish(1);
      second.publish(2);

      // Without a uuid the subscription gets the first box, as the value 1 shows.
      BoxProxy firstProxy = subscribe(subscribable("Pair"));
      Subscribable sub = subscribable("Pair");
      // With the uuid set, the subscription picks the second box, even though another master of
      // the type exists.
      sub.changeUuid(firstProxy.m_contained);
      BoxProxy secondProxy = subscribe(sub);

      Assert.Equal(new[] { 1 }, firstProxy.m_values);
      Assert.Equal(new[] { 2 }, secondProxy.m_values);
      Assert.Equal(second.getUuid().m_id, secondProxy.getUuid().m_id);
    }
  }
}
