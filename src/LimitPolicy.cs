namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Class <c>LimitPolicy</c> defines the limit policy for a queue.
	/// </summary>
	public class LimitPolicy
	{
    	/// <summary>
    	/// These fields are internal so that Queue's LimitPolicy setter can read them directly. The
    	/// public properties give read-only access.
    	/// </summary>
    	internal LimitPolicyStrategy strategy;
    	internal uint maxEvents;
    	internal uint discardAmount;

        // Read-only copies
        public LimitPolicyStrategy Strategy
        {
      	    get
      	    {
      	        return(strategy);
      	    }
        }
        public uint MaxEvents
        {
            get
            {
                return(maxEvents);
            }
        }
        public uint DiscardAmount
        {
            get
            {
                return(discardAmount);
            }
        }
        /// <summary>
        /// Creates a limit policy for queuing events.
        /// </summary>
        /// <param name="limitPolicyStrategy">Defines what action to take on events added to a queue that has reached its
        ///                     <c>maxEvents</c> limit.</param>
        /// <param name="maxEvents">Defines the number of events to store on the queue
        /// If putting the event on the queue would cause the queue to
        /// exceed this limit, the <c>limitPolicyStrategy</c> is applied.</param>
        /// <param name="discardAmount">Specifies the number of events to discard when <c>maxEvents</c>
        ///    is exceeded. If <c>discardAmount</c> = 10 then after the MaxEvents limit is reached,
        ///    the queue is cleared of 10 events before performing the specified <c>limitPolicyStrategy</c>.</param>
        public LimitPolicy(LimitPolicyStrategy limitPolicyStrategy, uint maxEvents,uint discardAmount)
        {
            this.strategy = limitPolicyStrategy;
            // A zero maxEvents or discardAmount is accepted only with DiscardNone. For example,
            // (DiscardFirst, 100, 0) throws ArgumentsConflict, while (DiscardNone, 0, 0) is
            // accepted.
            if ((maxEvents == 0) || (discardAmount == 0))
            {
                if (limitPolicyStrategy != LimitPolicyStrategy.DiscardNone)
                {
                    throw new RendezvousException(Status.ArgumentsConflict);
                }
            }
            this.maxEvents = maxEvents;
            this.discardAmount = discardAmount;
        }

        /// <summary>
        /// This maps the native integer codes 0 to 3 to strategies. Any unknown code falls back to
        /// DiscardNone, which reads as no limit.
        /// </summary>
        internal static LimitPolicyStrategy getStrategyFromInt(int policyInt)
        {
            switch (policyInt)
            {
                case 0:
                    return LimitPolicyStrategy.DiscardNone;
                case 1:
                    return LimitPolicyStrategy.DiscardNew;
                case 2:
                    return LimitPolicyStrategy.DiscardFirst;
                case 3:
                    return LimitPolicyStrategy.DiscardLast;
                default:
                    return LimitPolicyStrategy.DiscardNone;
            }
        }

        /// <summary>
        /// This is the inverse of getStrategyFromInt, and the two tables must stay in step. For
        /// example, DiscardFirst maps to 2, and 2 maps back to DiscardFirst.
        /// </summary>
        internal static int getIntFromStrategy(LimitPolicyStrategy policy)
        {
            switch (policy)
            {
                case LimitPolicyStrategy.DiscardNone:
                    return 0;
                case LimitPolicyStrategy.DiscardNew:
                    return 1;
                case LimitPolicyStrategy.DiscardFirst:
                    return 2;
                case LimitPolicyStrategy.DiscardLast:
                    return 3;
                default:
                    return 0;
            }
        }
	}
}
