namespace TIBCO.Rendezvous
{
	/// <summary>
	/// The transport that carries messages within this process only, on the native handle
	/// that the native library reserves for it.
	/// </summary>
	public class IntraProcessTransport : Transport
	{
		internal const uint INTRA_PROCESS_TRANSPORT = 10;

		internal static IntraProcessTransport UniqueInstance = new IntraProcessTransport(INTRA_PROCESS_TRANSPORT);

		internal IntraProcessTransport(uint id)
			: base(id)
		{
		}
	}
}
