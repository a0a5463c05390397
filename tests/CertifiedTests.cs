/*
 * Exercises certified-delivery transports layered on a plain network transport. The tests cover
 * properties and relay-agent calls, and labeled sends whose receivers get CMMessage with a sender
 * and sequence. They also cover the ledger's listener and send-state bookkeeping, and a ledger
 * file that survives destroy and reopen. Review walks the ledger and flattens each subject's
 * summary into one string, so whole ledgers can be compared as lists.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class CertifiedTests : OpenEnvironment
	{
		/// <summary>Each reviewed subject (as the delegate is given it) with its last sequence, message count and first listener.</summary>
		static List<string> Review(CMTransport cm, bool stopAtFirst = false)
		{
			var seen = new List<string>();
			cm.ReviewLedger((transport, subject, summary, closure) =>
			{
				MessageField listener = summary.GetField("listener");
				// The subject passed to the delegate is checked against the summary's own subject
				// field; a mismatch prints "?". The listener is a nested message, and its name is
				// appended only when present, giving strings like "orders.new 2 2 L1".
				seen.Add((subject == (string)summary.GetField("subject") ? subject : "?") + " " + (ulong)summary.GetField("seqno_last_sent")
					+ " " + (uint)summary.GetField("total_msgs")
					+ (listener == null ? "" : " " + (string)((Message)listener).GetField("name")));
				// Returning true stops the walk after the current subject, which is why Review(cm,
				// true) yields exactly one entry.
				return stopAtFirst;
			}, null, null);
			return seen;
		}

		[Fact]
		public void CreateAndProperties()
		{
			var net = new NetTransport();
			string ledger = Path.GetTempFileName();
			// The file is deleted so that the ledger path names a file that does not exist yet.
			File.Delete(ledger);
			var cm = new CMTransport(net, "orders", true, ledger, false, "relay1");
			Assert.Equal("orders", cm.Name);
			Assert.True(cm.RequestOld);
			Assert.Equal(ledger, cm.LedgerName);
			Assert.False(cm.SynchronizeLedger);
			Assert.Equal("relay1", cm.RelayAgent);
			Assert.Same(net, cm.BaseTransport);
			// The default time limit starts at zero. A negative value is refused with
			// InvalidArgument.
			Assert.Equal(0.0, cm.DefaultTimeLimit);
			cm.DefaultTimeLimit = 30;
			Assert.Equal(30.0, cm.DefaultTimeLimit);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => cm.DefaultTimeLimit = -1).Status);
			cm.ConnectToRelayAgent();
			cm.DisconnectFromRelayAgent();

			var anonymous = new CMTransport(net);
			// A transport created without a name gets a generated, nonempty name that differs from
			// one instance to the next. With no relay agent set, connecting fails with
			// InvalidArgument.
			Assert.False(string.IsNullOrEmpty(anonymous.Name));
			Assert.NotEqual(anonymous.Name, new CMTransport(net).Name);
			Assert.Null(anonymous.LedgerName);
			Assert.Null(anonymous.RelayAgent);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => anonymous.ConnectToRelayAgent()).Status);
			// A file ledger together with a null name is refused with ArgumentsConflict.
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => new CMTransport(net, null, false, ledger, false)).Status);
			cm.Destroy();
			// A second Destroy must not throw.
			cm.Destroy();
			File.Delete(ledger);
		}

		[Fact]
		public void LabeledSendAndReply()
		{
			var net = new NetTransport();
			var client = new CMTransport(net, "client", false);
			var server = new CMTransport(net, "server", false);
			var queue = new Queue();
			var plain = new List<Message>();
			var labeled = new List<Message>();
			Listen(queue, net, "orders.new", plain);
			Listen(queue, server, "orders.new", labeled);
			client.Send(Msg("orders.new", 1));
			client.Send(Msg("orders.new", 2));
			Drain(queue);
			// The listener on the network transport receives plain Message objects. Only the
			// listener on the certified server transport gets CMMessage, labeled "client" with
			// sequences 1 and 2.
			Assert.Equal(2, plain.Count);
			Assert.All(plain, m => Assert.IsType<Message>(m));
			Assert.Equal(new[] { "client 1", "client 2" }, labeled.ConvertAll(m => ((CMMessage)m).Sender + " " + ((CMMessage)m).SequenceNumber));

			var serverQueue = new Queue();
			new Listener(serverQueue, (s, a) => server.SendReply(Msg("ignored", 9), a.Message), server, "orders.ask", null);
			var dispatcher = new Dispatcher(serverQueue);
			try
			{
				// The reply sent through the server's certified transport is labeled as well, as
				// the server's first labeled message, with sequence 1.
				var reply = Assert.IsType<CMMessage>(client.SendRequest(Msg("orders.ask", 1), 5));
				Assert.Equal("server", reply.Sender);
				Assert.Equal(1UL, reply.SequenceNumber);
			}
			finally
			{
				dispatcher.Destroy();
			}
		}

		[Fact]
		public void LedgerListenersExpiryAndSendState()
		{
			var cm = new CMTransport(new NetTransport(), "pub", false);
			cm.AddListener("L1", "orders.new");
			cm.AddListener("L1", "orders.new");
			cm.Send(Msg("orders.new", 1));
			cm.Send(Msg("orders.new", 2));
			cm.AddListener("L2", "orders.old");
			// Adding L1 twice leaves a single listener. orders.new shows last sequence 2 with 2
			// stored messages. orders.old was registered after the sends, so it shows 0 0.
			Assert.Equal(new[] { "orders.new 2 2 L1", "orders.old 0 0 L2" }, Review(cm));
			Assert.Single(Review(cm, true));

			// Expiring up to sequence 1 drops one stored message: the total falls to 1 while the
			// last sent sequence stays at 2.
			cm.ExpireMessages("orders.new", 1);
			Assert.Equal("orders.new 2 1 L1", Review(cm)[0]);
			// Removing the send state restarts the numbering, so the next send gets sequence 1 and
			// the total is 1.
			cm.RemoveSendState("orders.new");
			cm.Send(Msg("orders.new", 3));
			Assert.Equal("orders.new 1 1 L1", Review(cm)[0]);

			// Disallowing L1 removes it from the ledger. Re-adding it fails with NotPermitted
			// until AllowListener is called.
			cm.DisallowListener("L1");
			Assert.Equal(new[] { "orders.old 0 0 L2" }, Review(cm));
			Assert.Equal(Status.NotPermitted, Assert.Throws<RendezvousException>(() => cm.AddListener("L1", "orders.new")).Status);
			cm.AllowListener("L1");
			cm.AddListener("L1", "orders.new");
			Assert.Equal(Status.NotFound, Assert.Throws<RendezvousException>(() => cm.RemoveListener("nobody", "orders.new")).Status);
			// Listener subjects may not contain wildcards; "orders.*" is refused with
			// InvalidSubject.
			Assert.Equal(Status.InvalidSubject, Assert.Throws<RendezvousException>(() => cm.AddListener("L3", "orders.*")).Status);
		}

		[Fact]
		public void LedgerFileCarriesOver()
		{
			string ledger = Path.GetTempFileName();
			File.Delete(ledger);
			var net = new NetTransport();
			var cm = new CMTransport(net, "durable", false, ledger, false);
			cm.AddListener("L1", "orders.new");
			cm.Send(Msg("orders.new", 1));
			cm.Send(Msg("orders.new", 2));
			// Forces the ledger to disk, so the file exists before the transport is destroyed.
			cm.SynchronizeLedgerNow();
			Assert.True(File.Exists(ledger));
			cm.Destroy();

			// Reopening with the same name and file restores the subject, its listener and its
			// sequence, so the next send continues at 3.
			var again = new CMTransport(net, "durable", false, ledger, true);
			Assert.Equal(new[] { "orders.new 2 2 L1" }, Review(again));
			again.Send(Msg("orders.new", 3));
			Assert.Equal(new[] { "orders.new 3 3 L1" }, Review(again));
			again.Destroy();

			// A file that does not hold a readable ledger is refused with InvalidFile.
			File.WriteAllText(ledger, "not a ledger");
			Assert.Equal(Status.InvalidFile, Assert.Throws<RendezvousException>(() => new CMTransport(net, "durable", false, ledger, false)).Status);
			File.Delete(ledger);
		}
	}
}
