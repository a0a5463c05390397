namespace TIBCO.Rendezvous
{
	/// <summary>
	/// An object whose events can be dispatched.
	/// </summary>
	public interface IDispatchable
	{
		void Dispatch();

		/// <summary>
		/// The return values of Poll and TimedDispatch are defined by the implementing class.
		/// </summary>
		bool Poll();

		bool TimedDispatch(double timeout);
	}
}
