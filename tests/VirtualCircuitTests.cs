using System.Collections.Generic;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class VirtualCircuitTests : OpenEnvironment
	{
		[Fact]
		public void ConnectedPairCarriesMessagesAndRequests()
		{
			var net = new NetTransport();
			string subject;
			VCTransport accept = VCTransport.CreateAcceptVC(net, out subject);
			VCTransport connect = VCTransport.CreateConnectVC(net, subject);
			accept.WaitForVCConnection(1);
			connect.WaitForVCConnection(1);

			var queue = new Queue();
			var onAccept = new List<Message>();
			var onNet = new List<Message>();
			Listen(queue, accept, "vc.>", onAccept);
			Listen(queue, net, "vc.>", onNet);
			connect.Send(Msg("vc.data", 1));
			Drain(queue);
			Assert.Single(onAccept);
			Assert.Empty(onNet);

			var serverQueue = new Queue();
			new Listener(serverQueue, (s, a) => accept.SendReply(Msg("ignored", 2), a.Message), accept, "vc.ask", null);
			var dispatcher = new Dispatcher(serverQueue);
			try
			{
				Message reply = connect.SendRequest(Msg("vc.ask", 1), 5);
				Assert.Equal(2, (int)reply.GetField("n"));
			}
			finally
			{
				dispatcher.Destroy();
			}
		}

		[Fact]
		public void WithoutPartner()
		{
			var net = new NetTransport();
			VCTransport lonely = VCTransport.CreateConnectVC(net, "_VC.CONNECT.none");
			Assert.Equal(Status.Timeout, Assert.Throws<RendezvousException>(() => lonely.WaitForVCConnection(0.1)).Status);
			Assert.Equal(Status.VCNotConnected, Assert.Throws<RendezvousException>(() => lonely.Send(Msg("x", 1))).Status);

			string subject;
			VCTransport accept = VCTransport.CreateAcceptVC(net, out subject);
			VCTransport connect = VCTransport.CreateConnectVC(net, subject);
			accept.Destroy();
			Assert.Equal(Status.VCNotConnected, Assert.Throws<RendezvousException>(() => connect.Send(Msg("x", 1))).Status);
		}
	}
}
