/*
 * Checks a dispatcher thread. It runs listener callbacks on a thread with the given name, holds
 * messages back while paused and stops dispatching after Destroy. Given a time limit and an idle
 * queue, it ends on its own and reports an advisory on the intra-process transport.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class DispatcherTests : OpenEnvironment
	{
		[Fact]
		public void DispatchesOnItsThreadPausesResumesAndEnds()
		{
			var queue = new Queue();
			var net = new NetTransport();
			var arrived = new AutoResetEvent(false);
			string thread = null;
			new Listener(queue, (s, a) => { thread = Thread.CurrentThread.Name; arrived.Set(); }, net, "d.x", null);
			var dispatcher = new Dispatcher(queue, "worker");
			try
			{
				dispatcher.Pause();
				net.Send(Msg("d.x", 1));
				// 300 ms without a callback shows that the pause holds the queued message back.
				Assert.False(arrived.WaitOne(300));
				dispatcher.Resume();
				Assert.True(arrived.WaitOne(5000));
				Assert.Equal("worker", thread);
			}
			finally
			{
				dispatcher.Destroy();
			}
			// Once the dispatcher is destroyed, nothing drains the queue, so this message stays
			// queued and the count is 1.
			net.Send(Msg("d.x", 3));
			Thread.Sleep(100);
			Assert.Equal(1u, queue.Count);
		}

		[Fact]
		public void TimeoutEndsTheThreadWithAnAdvisory()
		{
			var advisories = new Queue();
			var got = new List<Message>();
			Listen(advisories, Environment.IntraProcessTransport, "_RV.INFO.SYSTEM.>", got);
			// The queue stays empty, so the 0.1 time limit runs out and the thread exits. Join
			// waits for that exit.
			var dispatcher = new Dispatcher(new Queue(), 0.1);
			dispatcher.Join();
			dispatcher.Pause();
			Assert.True(advisories.TimedDispatch(5));
			Assert.StartsWith("_RV.INFO.SYSTEM.DISPATCHER.THREAD_EXITED", got[0].SendSubject);
			Assert.Equal("Timeout", (string)got[0].GetField("description"));
		}
	}
}
