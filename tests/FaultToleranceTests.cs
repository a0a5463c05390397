/*
 * Drives fault-tolerant group members and a monitor on one shared queue and network transport,
 * which the constructor creates afresh for each test. Member registers a named member in group
 * "svc", and its callback logs "name action". Events clears the log, drains the queue and returns
 * a copy of the log. Each call therefore sees only the actions since the previous call.
 */
using System.Collections.Generic;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class FaultToleranceTests : OpenEnvironment
	{
		readonly Queue queue;
		readonly NetTransport net;
		readonly List<string> log = new List<string>();
		readonly Dictionary<string, FTGroupMember> members = new Dictionary<string, FTGroupMember>();

		public FaultToleranceTests()
		{
			queue = new Queue();
			net = new NetTransport();
		}

		FTGroupMember Member(string name, ushort weight, ushort goal = 1, double prep = 0)
		{
			return members[name] = new FTGroupMember(queue, (sender, args) =>
			{
				// The group name, closure and sender must all match. Any mismatch logs "?", so a
				// wrong callback argument shows up in the assertions.
				bool given = args.GroupName == "svc" && name.Equals(args.Closure) && members[name] == sender;
				log.Add((given ? name : "?") + " " + args.ActionToken);
			}, net, "svc", weight, goal, 1, prep, 3, name);
		}

		List<string> Events()
		{
			log.Clear();
			Drain(queue);
			return new List<string>(log);
		}

		[Fact]
		public void ActivationWithAndWithoutPreparation()
		{
			var first = Member("a", 10);
			Assert.Equal(new[] { "a Activate" }, Events());
			first.Destroy();
			first.Destroy();
			// A nonzero fourth argument makes PrepareToActivate come before Activate.
			Member("b", 10, 1, 2);
			Assert.Equal(new[] { "b PrepareToActivate", "b Activate" }, Events());
			// A member without a handler produces no log entries.
			new FTGroupMember(queue, null, net, "quiet", 10, 1, 1, 0, 3, null);
			Assert.Empty(Events());
		}

		[Fact]
		public void HeavierMemberTakesOver()
		{
			var light = Member("light", 10);
			Events();
			var heavy = Member("heavy", 20);
			// When a heavier member joins, the active lighter one is deactivated before the
			// heavier one is activated.
			Assert.Equal(new[] { "light Deactivate", "heavy Activate" }, Events());
			// Raising the weight reverses the roles, and destroying the active member promotes the
			// one left. A weight of zero is refused.
			light.Weight = 30;
			Assert.Equal(30, light.Weight);
			Assert.Equal(new[] { "heavy Deactivate", "light Activate" }, Events());
			light.Destroy();
			Assert.Equal(new[] { "heavy Activate" }, Events());
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => heavy.Weight = 0).Status);
		}

		[Fact]
		public void ActiveGoalOfTwo()
		{
			// With an active goal of two, the two heaviest members (b at 30 and c at 20) end
			// active and a at 10 ends deactivated. Only the last event per member is kept, because
			// a may activate first.
			Member("a", 10, 2);
			Member("b", 30, 2);
			Member("c", 20, 2);
			var state = new Dictionary<string, string>();
			foreach (string e in Events())
				state[e.Split(' ')[0]] = e.Split(' ')[1];
			Assert.Equal("Deactivate", state["a"]);
			Assert.Equal("Activate", state["b"]);
			Assert.Equal("Activate", state["c"]);
		}

		[Fact]
		public void ArgumentChecks()
		{
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => new FTGroupMember(queue, null, net, "svc", 1, 1, 2, 0, 2, null)).Status);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => new FTGroupMember(queue, null, net, "svc", 0, 1, 1, 0, 3, null)).Status);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => new FTGroupMonitor(queue, null, net, "svc", 0, null)).Status);
		}

		[Fact]
		public void MonitorCountsActiveMembers()
		{
			var counts = new List<uint>();
			FTGroupMonitor monitor = null;
			monitor = new FTGroupMonitor(queue, (sender, args) =>
			{
				if (args.GroupName == "svc" && "m".Equals(args.Closure) && sender == monitor)
					counts.Add(args.NumberOfActiveMembers);
			}, net, "svc", 1, "m");
			var member = Member("a", 10);
			Drain(queue);
			member.Destroy();
			Drain(queue);
			// The monitor reports 0 at start, 1 once the member activates, and 0 after the member
			// is destroyed.
			Assert.Equal(new uint[] { 0, 1, 0 }, counts);
			monitor.Destroy();
			monitor.Destroy();
		}
	}
}
