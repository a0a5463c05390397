using System;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Event arguments holding a message received by a listener.
	/// </summary>
	public class MessageReceivedEventArgs : EventArgs
	{
		internal Message message;
		internal object closure;

		/// <summary>The received message.</summary>
		public Message Message
		{
			get
			{
				return message;
			}
		}

		/// <summary>The closure given when the listener was created.</summary>
		public object Closure
		{
			get
			{
				return closure;
			}
		}

		internal MessageReceivedEventArgs(Message message, object closure)
		{
			this.message = message;
			this.closure = closure;
		}
	}
}
