namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Strategies for discarding events when a queue limit is reached.
	/// </summary>
	public enum LimitPolicyStrategy : short
	{
		/// <summary>
		/// The values are stored as short, so the enum has the width of a 16-bit native field.
		/// </summary>
		DiscardNone = 0,
		DiscardNew = 1,
		DiscardFirst = 2,
		DiscardLast = 3,
	}
}
