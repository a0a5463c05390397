/*
 * Opens the environment and sets up one listener on the default queue for every subject under
 * "demo". A dispatcher thread runs that listener's callbacks. The callback counts down the plain
 * messages and answers the request, which has a reply subject, from inside the callback. So the
 * reply path needs the dispatcher to be running. Teardown destroys objects in reverse order of
 * creation and closes the environment last.
 */
using System;
using System.Threading;
using TIBCO.Rendezvous;
using Environment = TIBCO.Rendezvous.Environment;

// Publishes two messages and answers a request on one transport, over the native stand-in.
class Program
{
	static void Main()
	{
		Environment.Open();
		var transport = new NetTransport();
		// Only the two published messages signal this event. The request takes the reply branch,
		// so the count reaches zero after exactly the two sends.
		var arrived = new CountdownEvent(2);
		var listener = new Listener(Queue.Default, (sender, args) =>
		{
			Message message = args.Message;
			Console.WriteLine("received on " + message.SendSubject + ": " + message);
			if (message.ReplySubject != null)
			{
				var reply = new Message();
				// The casts unbox each field as int, so the request must add both fields as int.
				// For a=2 and b=3 the reply holds total 5.
				reply.AddField("total", (int)message.GetField("a") + (int)message.GetField("b"));
				transport.SendReply(reply, message);
			}
			else
				arrived.Signal();
		}, transport, "demo.>", null);
		var dispatcher = new Dispatcher(Queue.Default);

		for (int i = 1; i <= 2; i++)
		{
			var message = new Message();
			message.SendSubject = "demo.hello";
			message.AddField("greeting", "hello");
			message.AddField("count", i);
			message.AddField("sent", DateTime.UtcNow);
			transport.Send(message);
		}
		// Waits at most 5000 ms. A timeout makes Wait return false, and the program carries on
		// regardless.
		arrived.Wait(5000);

		var request = new Message();
		request.SendSubject = "demo.sum";
		request.AddField("a", 2);
		request.AddField("b", 3);
		// Blocks until the listener's reply comes back through the dispatcher or the time limit
		// runs out.
		Message answer = transport.SendRequest(request, 5);
		Console.WriteLine("reply: " + answer);

		dispatcher.Destroy();
		listener.Destroy();
		transport.Destroy();
		Environment.Close();
	}
}
