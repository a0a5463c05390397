using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class TransportTests : OpenEnvironment
	{
		static int[] Numbers(List<Message> got)
		{
			return got.Select(m => (int)m.GetField("n")).ToArray();
		}

		[Fact]
		public void NetTransportSettings()
		{
			var net = new NetTransport();
			Assert.Equal("7500", net.Service);
			Assert.Equal("", net.Network);
			Assert.Equal("tcp:7500", net.Daemon);
			Assert.Equal("", net.Description);
			net.Description = "orders";
			Assert.Equal("orders", net.Description);
			net.Reliability = 5;
			net.BatchMode = TransportBatchMode.TimerBatch;
			net.SetBatchSize(4096);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => net.Reliability = -1).Status);
			var local = new NetTransport("7600", "lo", "tcp:localhost:7600");
			Assert.Equal("tcp:localhost:7600", local.Daemon);
			Assert.Equal(Status.ServiceNotFound, Assert.Throws<RendezvousException>(() => new NetTransport("no-such-service", null, null)).Status);
			Assert.Equal(Status.DaemonNotFound, Assert.Throws<RendezvousException>(() => new NetTransport(null, null, "udp:7500")).Status);
			Assert.Equal(Status.NotPermitted, Assert.Throws<RendezvousException>(() => new NetTransport(null, null, null, "any-ticket")).Status);
			net.Destroy();
			net.Destroy();
		}

		[Fact]
		public void WildcardsAndBuses()
		{
			var queue = new Queue();
			var net = new NetTransport();
			var peer = new NetTransport("7500", null, null);
			var other = new NetTransport("7600", null, null);
			var star = new List<Message>();
			var tail = new List<Message>();
			var elsewhere = new List<Message>();
			Listen(queue, peer, "a.*", star);
			var tailListener = Listen(queue, net, "a.>", tail);
			Listen(queue, other, "a.>", elsewhere);
			net.Send(Msg("a.b", 1));
			net.Send(Msg("a.b.c", 2));
			net.Send(new[] { Msg("a.d", 3), Msg("a.e", 4) });
			Drain(queue);
			Assert.Equal(new[] { 1, 3, 4 }, Numbers(star));
			Assert.Equal(new[] { 1, 2, 3, 4 }, Numbers(tail));
			Assert.Empty(elsewhere);
			Assert.Same(tailListener, tail[0].GetSource());

			tailListener.Destroy();
			tailListener.Destroy();
			net.Send(Msg("a.f", 5));
			Drain(queue);
			Assert.Equal(4, tail.Count);
			Assert.Equal(4, star.Count);
		}

		[Fact]
		public void SendChecksSubjects()
		{
			var net = new NetTransport();
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => net.Send(new Message())).Status);
			Assert.Equal(Status.InvalidSubject, Assert.Throws<RendezvousException>(() => net.Send(Msg("a.*", 1))).Status);
			Assert.Equal(Status.InvalidSubject, Assert.Throws<RendezvousException>(() => net.Send(new[] { Msg("ok", 1), Msg("a.>", 2) })).Status);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => net.Send(new Message[0])).Status);
		}

		[Fact]
		public void RequestAndReply()
		{
			var net = new NetTransport();
			Assert.NotEqual(net.CreateInbox(), net.CreateInbox());
			var serverQueue = new Queue();
			new Listener(serverQueue, (s, a) =>
			{
				var reply = new Message();
				reply.AddField("n", (int)a.Message.GetField("n") * 10);
				net.SendReply(reply, a.Message);
			}, net, "service.double", null);
			var dispatcher = new Dispatcher(serverQueue);
			try
			{
				Message answer = net.SendRequest(Msg("service.double", 4), 5);
				Assert.Equal(40, (int)answer.GetField("n"));
				Assert.Null(net.SendRequest(Msg("nobody.home", 1), 0.1));
			}
			finally
			{
				dispatcher.Destroy();
			}
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => net.SendReply(new Message(), Msg("x", 1))).Status);
		}

		[Fact]
		public void IntraProcessTransportStaysApart()
		{
			var queue = new Queue();
			var net = new NetTransport();
			var intra = new List<Message>();
			var onNet = new List<Message>();
			Listen(queue, Environment.IntraProcessTransport, "local.>", intra);
			Listen(queue, net, "local.>", onNet);
			Environment.IntraProcessTransport.Send(Msg("local.x", 1));
			Drain(queue);
			Assert.Single(intra);
			Assert.Empty(onNet);
		}

		[Fact]
		public void VectorListenerGetsABatchInOneCall()
		{
			var queue = new Queue();
			var net = new NetTransport();
			var calls = new List<Message[]>();
			var listener = new VectorListener(queue, args => calls.Add(args.Messages), net, "big.>", null);
			net.Send(new[] { Msg("big.1", 1), Msg("big.2", 2), Msg("big.3", 3) });
			Assert.True(queue.Poll());
			Assert.Single(calls);
			Assert.Equal(new[] { 1, 2, 3 }, calls[0].Select(m => (int)m.GetField("n")));
			Assert.All(calls[0], m => Assert.Same(listener, m.GetSource()));
			listener.Destroy();
			net.Send(Msg("big.4", 4));
			Assert.False(queue.Poll());
		}
	}
}
