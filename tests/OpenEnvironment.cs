using System;
using System.Collections.Generic;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	/// <summary>Opens the environment for one test and closes it after.</summary>
	public abstract class OpenEnvironment : IDisposable
	{
		protected OpenEnvironment()
		{
			TIBCO.Rendezvous.Environment.Open();
		}

		public void Dispose()
		{
			TIBCO.Rendezvous.Environment.Close();
		}

		protected static Message Msg(string subject, int n)
		{
			var m = new Message();
			m.SendSubject = subject;
			m.AddField("n", n);
			return m;
		}

		/// <summary>A listener whose handler records what arrives.</summary>
		protected static Listener Listen(Queue queue, Transport transport, string subject, List<Message> into)
		{
			return new Listener(queue, (sender, args) => { lock (into) into.Add(args.Message); }, transport, subject, null);
		}

		protected static void Drain(Queue queue)
		{
			while (queue.Poll())
			{
			}
		}
	}
}
