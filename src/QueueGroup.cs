using System.Runtime.InteropServices;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Class <c>QueueGroup</c> encapsulates operations associated with queue
	/// groups.
	///
	/// QueueGroups are a way of attaching multiple queues to the same
	/// dispatching thread. Dispatching from a queue group enables TIBCO Rendezvous
	/// to select events from any of the queues assocaited with the queue
	/// group without blocking.
	/// </summary>
	public class QueueGroup:IDispatchable
	{
    	/// <summary>
    	/// Handle 0 marks a group that was never created or has already been destroyed.
    	/// </summary>
    	internal uint id;
    	internal const uint INVALID_QUEUE_GROUP = 0;

    	// Internal entry points into the native code
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueueGroup_Create(out uint eventQueueGroup);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueueGroup_Destroy(uint eventQueueGroup);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueueGroup_TimedDispatch(uint eventQueueGroup,double timeout);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueueGroup_Add(uint eventQueueGroup,uint eventQueue);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueueGroup_Remove(uint eventQueueGroup,uint eventQueue);

        public QueueGroup()
        {
            Status rc = TIBCO.Rendezvous.Status.OK;
            uint eventQueueGroup;

            rc = tibrvQueueGroup_Create(out eventQueueGroup);
            if (rc != TIBCO.Rendezvous.Status.OK)
            {
                throw new RendezvousException(rc);
            }
            this.id = eventQueueGroup;
        }

        /// <summary>
        /// Wraps an existing handle without creating one.
        /// </summary>
        internal QueueGroup(uint id)
        {
            this.id = id;
        }


        /// <summary>
        /// The finalizer only destroys a live handle and swallows exceptions, so it cannot end the
        /// process.
        /// </summary>
        ~QueueGroup()
        {
            if (id != INVALID_QUEUE_GROUP)
            {
                try
                {
                    this.Destroy();
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Destroys this queue group.
        /// All associated queues are automatically removed.
        /// </summary>
        public void Destroy()
        {
            // The id is reset before the status is checked, so a second call does nothing, even
            // after a failure.
            if (this.id != INVALID_QUEUE_GROUP)
            {
                Status rc = Status.OK;
                rc = tibrvQueueGroup_Destroy(this.id);
                this.id = INVALID_QUEUE_GROUP;
                if (rc != Status.OK)
                {
                    // InvalidQueueGroup is treated as already destroyed, so no exception is
                    // raised.
                    if (rc == Status.InvalidQueueGroup)
                    {
                        return;
                    }
                    throw new RendezvousException(rc);

                }
            }
        }

        /// <summary>
        /// <c>Dispatch</c> dispatches events from this queue group. If no events are currently on one of the associated queues then the call blocks until a new event arrives.
        ///
        /// The <c>TimedDispatch</c> performs the same function except that the block has a maximum time setting. If no events arrive in the specified interval.
        ///
        /// The <c>Poll</c> method performs the same operation except that the
        /// call never blocks. The return value in Poll must be examined
        /// to determine if an event was actually dispatched or not (returns <c>true</c>
        /// if an event was dispatched, <c>false</c> otherwise.)
        /// </summary>
        public void Dispatch()
        {
            // A timeout of -1 blocks until an event arrives on any queue in the group.
            this.TimedDispatch(TimeoutValue.WaitForever);
        }

        /// <summary>
        /// <c>TimedDispatch</c> dispatches events from this queue group. If no events are currently on one of the associated queues then the call blocks until a new event arrives. The block portion is key. TIBCO Rendezvous classes can only
        /// dispatch from one thread at any one time.
        ///
        /// The <c>TimedDispatch</c> performs the same function except that the block has a maximum time setting. If no events arrive in the specified interval.
        ///
        /// The <c>Poll</c> method performs the same operation except that the call never blocks. The return value in Poll must be examined
        /// to determine if an event was actually dispatched or not (returns <c>true</c>
        /// if an event was dispatched, <c>false</c> otherwise.)
        /// </summary>
        /// <param name="timeout">Timeout value</param>
        /// <returns><c>Boolean</c> true if a dispatch completed, false if a timeout occurred.</returns>
        public bool TimedDispatch(double timeout)
        {
            Status rc = TIBCO.Rendezvous.Status.OK;

            rc = tibrvQueueGroup_TimedDispatch(id,timeout);

            System.GC.KeepAlive(this);
            // As with Queue, a Timeout status returns false rather than throwing.
            switch (rc)
            {
                case Status.OK:
                case Status.Timeout:
                    return(rc==Status.OK);
                default:
                    throw new RendezvousException(rc);
            }
        }
        /// <summary>
        /// <c>Poll</c> dispatches events from this queue group. If events are currently on one of the associated queues then the <c>Poll</c> returns without
        /// blocking, otherwise returns without doing anything. Poll is equivalent to calling TimedDispatch
        /// with <c>0.0</c> given as the argument.
        /// The <c>Dispatch</c> method performs the same function except that it blocks until an event arrives.
        /// </summary>
        public bool Poll()
        {
            return(this.TimedDispatch(TimeoutValue.NoWait));
        }

        /// <summary>
        /// <c>Add</c> is used to associate the given queue with this queue group.
        /// </summary>
        /// <param name="queue">Associates this queue with this queue group.</param>
        public void Add(Queue queue)
        {
            Status rc = Status.OK;
            // The queue's raw handle is passed in. A null queue throws NullReferenceException
            // before the native call.
            rc = tibrvQueueGroup_Add(this.id,queue.id);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(queue);
            // Timeout is accepted here just like OK, so neither status raises an exception.
            switch (rc)
            {
                case Status.OK:
                case Status.Timeout:
                    return;
                default:
                    throw new RendezvousException(rc);
            }
        }
        /// <summary>
        /// Remove this queue from the queue group.
        /// </summary>
        /// <param name="queue">The queue to no longer be associated with this queue group.</param>
        public void Remove(Queue queue)
        {
            Status rc = Status.OK;
            // Remove uses the same status handling as Add. Any status other than OK or Timeout
            // throws.
            rc = tibrvQueueGroup_Remove(this.id,queue.id);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(queue);

            switch (rc)
            {
                case Status.OK:
                case Status.Timeout:
                    return;
                default:
                    throw new RendezvousException(rc);
            }
        }
	}
}
