namespace TIBCO.Rendezvous
{
	/// <summary>Handles an action token received by a fault tolerance group member.</summary>
	public delegate void ActionTokenReceivedEventHandler(object ftGroupMember, ActionTokenReceivedEventArgs actionTokenReceivedEventArgs);

	/// <summary>Handles a change of state of a monitored group.</summary>
	public delegate void GroupStateChangedEventHandler(object monitor, GroupStateChangedEventArgs arguments);

	/// <summary>Handles a single received message.</summary>
	public delegate void MessageReceivedEventHandler(object listener, MessageReceivedEventArgs messageReceivedEventArgs);

	/// <summary>Handles the parts of a very large received message.</summary>
	public delegate void MessagesReceivedEventHandler(MessagesReceivedEventArgs msgsReceivedEventArgs);

	/// <summary>Called for each message while reviewing a ledger.</summary>
	public delegate bool ReviewLedgerDelegate(CMTransport cmTransport, string subject, Message message, object closure);
}
