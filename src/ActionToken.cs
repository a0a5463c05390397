namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Tokens passed to fault tolerance group members.
	/// </summary>
	public enum ActionToken : byte
	{
		/// <summary>
		/// The values start at 1; 0 is not a defined token.
		/// </summary>
		PrepareToActivate = 1,
		Activate = 2,
		Deactivate = 3,
	}
}
