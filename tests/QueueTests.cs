/*
 * Exercises queues and queue groups fed by a network transport. The tests cover name and priority
 * defaults and setters, counting, polling and timed dispatch, and the rules for destroying queues.
 * They also check limit policies that drop messages at different ends of a full queue, and a group
 * that serves its higher-priority member first.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class QueueTests : OpenEnvironment
	{
		[Fact]
		public void PropertiesCountPollAndTimeout()
		{
			var queue = new Queue();
			Assert.Equal("tibrvQueue", queue.Name);
			Assert.Equal(1u, queue.Priority);
			queue.Name = "work";
			queue.Priority = 4;
			Assert.Equal("work", queue.Name);
			Assert.Equal(4u, queue.Priority);
			var net = new NetTransport();
			var got = new List<Message>();
			Listen(queue, net, "q", got);
			net.Send(Msg("q", 1));
			net.Send(Msg("q", 2));
			// Both messages wait undispatched. Poll dispatches one event if there is one and
			// returns false once the queue is empty. TimedDispatch returns false after waiting
			// 0.05 with nothing to dispatch.
			Assert.Equal(2u, queue.Count);
			Assert.True(queue.Poll());
			Assert.True(queue.TimedDispatch(1));
			Assert.False(queue.Poll());
			Assert.False(queue.TimedDispatch(0.05));
			Assert.Equal(new[] { 1, 2 }, got.Select(m => (int)m.GetField("n")));
			queue.Destroy();
			// A second Destroy must not throw. The default queue cannot be destroyed and reports
			// NotPermitted.
			queue.Destroy();
			Assert.Equal(Status.NotPermitted, Assert.Throws<RendezvousException>(() => Queue.Default.Destroy()).Status);
		}

		/// <summary>
		/// Sends 1 to 4 while nothing is dispatching, so the policy acts on a full queue, then
		/// drains the queue and returns the numbers that survived.
		/// </summary>
		static int[] Kept(LimitPolicy policy)
		{
			var queue = new Queue();
			queue.LimitPolicy = policy;
			Assert.Equal(policy.Strategy, queue.LimitPolicy.Strategy);
			var net = new NetTransport();
			var got = new List<Message>();
			Listen(queue, net, "lim", got);
			for (int n = 1; n <= 4; n++)
				net.Send(Msg("lim", n));
			Drain(queue);
			net.Destroy();
			return got.Select(m => (int)m.GetField("n")).ToArray();
		}

		[Fact]
		public void LimitPolicies()
		{
			Assert.Equal(new[] { 1, 2, 3, 4 }, Kept(new LimitPolicy(LimitPolicyStrategy.DiscardNone, 0, 0)));
			// With a limit of 2 and a discard amount of 1, DiscardNew refuses 3 and 4.
			// DiscardFirst drops the oldest each time: 1, 2 becomes 2, 3, then 3, 4. DiscardLast
			// drops the newest queued message: 1, 2 becomes 1, 3, then 1, 4.
			Assert.Equal(new[] { 1, 2 }, Kept(new LimitPolicy(LimitPolicyStrategy.DiscardNew, 2, 1)));
			Assert.Equal(new[] { 3, 4 }, Kept(new LimitPolicy(LimitPolicyStrategy.DiscardFirst, 2, 1)));
			Assert.Equal(new[] { 1, 4 }, Kept(new LimitPolicy(LimitPolicyStrategy.DiscardLast, 2, 1)));
			// A limit with a discard amount of zero conflicts.
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => new LimitPolicy(LimitPolicyStrategy.DiscardFirst, 100, 0)).Status);
		}

		[Fact]
		public void GroupDispatchesHigherPriorityFirst()
		{
			var low = new Queue();
			var high = new Queue();
			high.Priority = 5;
			var group = new QueueGroup();
			group.Add(low);
			group.Add(high);
			var net = new NetTransport();
			var got = new List<Message>();
			Listen(low, net, "low", got);
			Listen(high, net, "high", got);
			net.Send(Msg("low", 1));
			net.Send(Msg("high", 2));
			// The priority-5 queue is served first even though its message was sent second, so the
			// numbers arrive as 2 and then 1.
			Assert.True(group.TimedDispatch(1));
			Assert.True(group.Poll());
			Assert.False(group.Poll());
			Assert.Equal(new[] { 2, 1 }, got.Select(m => (int)m.GetField("n")));

			// A removed queue is no longer polled, so its message stays queued and survives the
			// group's destroy. Removing the queue again gives InvalidQueue.
			group.Remove(high);
			net.Send(Msg("high", 3));
			Assert.False(group.Poll());
			Assert.Equal(Status.InvalidQueue, Assert.Throws<RendezvousException>(() => group.Remove(high)).Status);
			group.Destroy();
			group.Destroy();
			Assert.Equal(1u, high.Count);
		}
	}
}
