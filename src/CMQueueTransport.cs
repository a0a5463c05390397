namespace TIBCO.Rendezvous
{
	/// <summary>
	/// A certified transport of a distributed queue.
	/// </summary>
	public class CMQueueTransport : CMTransport
	{
		internal CMQueueTransport(uint id)
			: base(id)
		{}
	}
}
