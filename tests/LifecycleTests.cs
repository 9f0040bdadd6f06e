/*
 * Tests what happens to masters and their proxies over their lifetime. It covers deletion and
 * saved state, subscribers leaving, orphaning and adoption, destruction held back by locks, and
 * commit errors. Each test uses its own path and type name, so a subscription cannot find a master
 * left by another test.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Zendara.Tests
{
  public class LifecycleTests : NodeTest
  {
    [Fact]
    public void DeletionReachesTheSubscriberAndTheSavedStateTheNextMaster()
    {
      // Persistent save type, so the state committed here is kept after `destroy` for a later
      // master at the same path.
      Box master = new Box("/saved", "Saved", Object.persistent);
      master.publish(5);
      Subscribable sub = subscribable("Saved");
      BoxProxy proxy = subscribe(sub);
      bool deleted = false;
      proxy.addDeletionCallback(p_proxy => deleted = true);

      master.destroy();
      Assert.True(deleted);
      // After deletion the subscription no longer has a proxy and `getProxy` throws.
      Assert.Throws<KeyNotFoundException>(() => sub.getProxy());

      Box again = new Box("/saved", "Saved", Object.persistent);
      bool restored = false;
      again.setSavedStateHandler(p_object => restored = true);
      // publish sets 0 and commits, yet `m_value` ends at 5 and a new subscriber's first state is
      // 5. So the saved state is restored through deserialize and is what gets published.
      again.publish(0);
      Assert.True(restored);
      Assert.Equal(5, again.m_value);
      Assert.Equal(new[] { 5 }, subscribe(subscribable("Saved")).m_values);
    }

    [Fact]
    public void IgnoredSavedStateIsNotRestored()
    {
      Box first = new Box("/ignored", "Ignored", Object.session);
      first.publish(5);
      first.destroy();
      Box again = new Box("/ignored", "Ignored", Object.session);
      bool restored = false;
      again.setSavedStateHandler(p_object => restored = true);
      // With the saved state ignored, the handler does not fire and the 6 committed here is the
      // published state, not the saved 5.
      again.ignoreSavedState(true);
      again.publish(6);
      Assert.False(restored);
      Assert.Equal(new[] { 6 }, subscribe(subscribable("Ignored")).m_values);
    }

    [Fact]
    public void RequestDeleteRemovesOneSubscriber()
    {
      Box master = new Box("/shared", "Shared");
      int changes = 0;
      master.publish(1);
      BoxProxy leaving = subscribe(subscribable("Shared"));
      BoxProxy staying = subscribe(subscribable("Shared"));
      // The handler is set after both subscriptions, so only the removal below is counted.
      master.setSubscriptionChangeHandler(p_object => ++changes);
      bool deleted = false;
      leaving.addDeletionCallback(p_proxy => deleted = true);

      leaving.requestDelete();
      // The second commit shows the removal: `leaving` keeps only 1 while `staying` gets 1 and 2.
      master.publish(2);
      Assert.True(deleted);
      // The subscriber count is unsigned, hence the 1u.
      Assert.Equal(1u, master.getNumSubscribers());
      Assert.Equal(1, changes);
      Assert.Equal(new[] { 1 }, leaving.m_values);
      Assert.Equal(new[] { 1, 2 }, staying.m_values);
    }

    [Fact]
    public void OrphansAreAdoptedByTheNextMasterOfTheirPath()
    {
      Box master = new Box("/orphan", "Orphan");
      master.publish(1);
      BoxProxy proxy = subscribe(subscribable("Orphan"));
      List<string> events = new List<string>();
      proxy.addOrphanCallback(p_proxy => events.Add("orphan"));
      proxy.addAdoptionCallback(p_proxy => events.Add("adopted"));
      proxy.addStateChangeCallback(p_proxy => events.Add("state"));

      // Abandoning leaves the proxy as an orphan.
      master.abandon();
      Assert.True(proxy.isOrphan());
      // A new master at the same path and type adopts the orphan. The proxy's callbacks fire as
      // orphan, adopted, then state, and its uuid becomes the adopter's.
      Box adopter = new Box("/orphan", "Orphan");
      adopter.publish(9);

      Assert.False(proxy.isOrphan());
      Assert.Equal(new[] { "orphan", "adopted", "state" }, events);
      Assert.Equal(new[] { 1, 9 }, proxy.m_values);
      Assert.Equal(adopter.getUuid().m_id, proxy.getUuid().m_id);
      Assert.Equal(1u, adopter.getNumSubscribers());
    }

    [Fact]
    public void RefusedAdoptionDeletesTheProxies()
    {
      Box master = new Box("/refused", "Refused");
      // Set on the master before abandoning, so when the next master appears at this path the
      // proxies are deleted instead of adopted.
      master.refuseAdoption(true);
      master.publish(1);
      BoxProxy proxy = subscribe(subscribable("Refused"));
      bool deleted = false;
      proxy.addDeletionCallback(p_proxy => deleted = true);

      master.abandon();
      new Box("/refused", "Refused").publish(2);
      Assert.True(deleted);
      Assert.False(proxy.isOrphan());
      Assert.Equal(new[] { 1 }, proxy.m_values);
    }

    [Fact]
    public void DestroyOnUnlockWaitsForTheLastUnlock()
    {
      Box master = new Box("/locked", "Locked");
      master.publish(1);
      BoxProxy proxy = subscribe(subscribable("Locked"));
      bool deleted = false;
      proxy.addDeletionCallback(p_proxy => deleted = true);

      // Locks nest: two Lock calls need two Unlock calls before the object is unlocked.
      master.Lock();
      master.Lock();
      Thread commit = new Thread(() => master.publish(2));
      commit.Start();
      // The commit on the other thread blocks while the object is locked; Join times out after 200
      // ms.
      Assert.False(commit.Join(200));
      // Destruction is deferred: after the first Unlock the object is still locked and no deletion
      // has reached the proxy.
      master.destroyOnUnlock();
      master.Unlock();
      Assert.True(master.isLocked());
      Assert.False(deleted);
      master.Unlock();

      // The last Unlock lets the blocked commit finish and the deferred destroy run, both within 2
      // s.
      Assert.True(commit.Join(2000));
      Assert.True(deleted);
      Assert.False(master.isLocked());
    }

    [Fact]
    public void CommitWithNothingSerializedIsAnError()
    {
      Box master = new Box("/error", "Error");
      int errors = 0;
      master.setErrorHandler(p_object => ++errors);
      master.publish(1);

      // `commitSerialized` without a preceding serialize returns false, sets a nonzero error state
      // and calls the error handler once.
      Assert.False(master.commitUnserialized());
      Assert.NotEqual(0, master.getErrorState());
      Assert.Equal(1, errors);
      master.publish(2);
      // A normal commit afterwards clears the error state back to 0.
      Assert.Equal(0, master.getErrorState());
    }
  }
}
