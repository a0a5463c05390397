using System;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Event arguments holding the parts of a very large message.
	/// </summary>
	public class MessagesReceivedEventArgs : EventArgs
	{
		/// <summary>
		/// The array given to the handler is not copied, so handler changes to it are visible to
		/// the caller.
		/// </summary>
		internal Message[] messages;

		/// <summary>The received messages.</summary>
		public Message[] Messages
		{
			get
			{
				return messages;
			}
		}

		internal MessagesReceivedEventArgs(Message[] messages)
		{
			this.messages = messages;
		}
	}
}
