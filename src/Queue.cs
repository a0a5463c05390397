using System.Runtime.InteropServices;
using System;

namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Class <c>Queue</c> encapsulates operations associated with event
    /// queues.
    ///
    /// Event queues provide for the buffering of incoming messages. This
    /// is helpful when the messages are coming in faster than the application
    /// can process them. Instead of losing the messages, the application can
    /// continue to receive and store them until they can be processed.
    ///
    /// Queues also provide for optional message processing priority. This
    /// means that if messages have been stored in one another than the queue
    /// containing the higher priority can be processed first.
    /// </summary>
    public class Queue:IDispatchable
    {
        /// <summary>
        /// Handle 0 marks an invalid queue. Handle 1 is the default queue, which this class never
        /// destroys.
        /// </summary>
        internal uint id;
        internal const uint INVALID_QUEUE = 0;
        internal const uint DEFAULT_QUEUE = 1;
        internal bool destroyed = false;

        /// <summary>
        /// The completion delegate is kept in a field so it is not collected while the native side
        /// may still call it.
        /// </summary>
        internal TibrvQueueOnCompleteDelegate tibrvQueueOnCompleteDelegate;

        /// <summary>
        /// The default queue wraps handle 1 directly, without a native create call.
        /// </summary>
        internal static Queue defaultQueue = new Queue(DEFAULT_QUEUE);

        /// <summary>
        /// This handle pins the queue while a native destroy is pending, so OnComplete can still
        /// run on a live object.
        /// </summary>
        internal GCHandle autoReference;

        // Internal entry points into the native code
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_Create(out uint eventQueue);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_DestroyEx(uint eventQueue, TibrvQueueOnCompleteDelegate tibrvQueueOnComplete);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_TimedDispatch(uint eventQueue,double timeout);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_GetCount (uint eventQueue,out uint count);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_GetName(uint eventQueue,out System.IntPtr name);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_SetName(uint eventQueue,System.IntPtr name);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_GetPriority(uint eventQueue,out uint priority);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_SetPriority(uint eventQueue, uint priority);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_GetLimitPolicy(uint eventQueue,out int limitPolicyStrategy,out uint maxEvents,out uint discardAmount);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvQueue_SetLimitPolicy(uint eventQueue,int limitPolicyStrategy,uint maxEvents,uint discardAmount);

        public Queue()
        {
            Status rc = Status.OK;
            uint eventQueue;

            rc = tibrvQueue_Create(out eventQueue);
            if (rc != TIBCO.Rendezvous.Status.OK)
            {
                throw new RendezvousException(rc);
            }
            this.id = eventQueue;
        }

        /// <summary>
        /// Wraps an existing handle, such as the default queue, without creating one.
        /// </summary>
        internal Queue(uint id)
        {
            this.id = id;
        }

        /// <summary>
        /// The finalizer skips the invalid and default handles, because Destroy on the default
        /// queue would throw.
        /// </summary>
        ~Queue()
        {
            if (id != INVALID_QUEUE && id != DEFAULT_QUEUE)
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
        /// Gets the default queue.
        /// </summary>
        public static Queue Default
        {
            get
            {
                return defaultQueue;
            }
        }
        /// <summary>
        /// The native side calls this when destruction finishes. It marks the handle invalid and
        /// releases the pin taken in Destroy.
        /// </summary>
        private void OnComplete(uint queue, IntPtr closure)
        {
            this.id = TIBCO.Rendezvous.Queue.INVALID_QUEUE;
            if (this.autoReference.IsAllocated)
            {
                this.autoReference.Free();
            }
        }
        /// <summary>
        /// Destroys this queue.
        /// </summary>
        public void Destroy()
        {
            // The default queue is rejected before the lock is taken, so it is never marked as
            // destroyed.
            if(this.id == TIBCO.Rendezvous.Queue.DEFAULT_QUEUE)
            {
                throw new RendezvousException(Status.NotPermitted);
            }
            // The lock and the destroyed flag make sure a single native destroy is issued, even if
            // Destroy is called from several threads.
            lock(this)
            {
                if (!this.destroyed)
                {
                    // The pin and the delegate are set up before the native call, so both exist
                    // whenever the completion callback runs.
                    this.autoReference = GCHandle.Alloc(this, GCHandleType.Normal);
                    this.destroyed = true;
                    this.tibrvQueueOnCompleteDelegate = new TibrvQueueOnCompleteDelegate(OnComplete);

                    Status rc = Status.OK;
                    rc = tibrvQueue_DestroyEx(this.id, this.tibrvQueueOnCompleteDelegate);
                    if(rc!=Status.OK)
                    {
                        // On failure no completion will arrive, so the pin is released here
                        // instead of in OnComplete; InvalidQueue means the handle is already gone.
                        this.autoReference.Free();
                        if (rc != Status.InvalidQueue)
                        {
                            // The queue still exists, so a later Destroy may try again.
                            this.destroyed = false;
                            throw new RendezvousException(rc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// <c>Dispatch</c> dispatches events from this queue. If no event
        /// are on the queue then the call blocks until a new event arrives.
        /// The block portion is key. TIBCO Rendezvous classes can only dispatch
        /// from one thread at any one time.
        ///
        /// The <see cref="TimedDispatch"/> performs the same function except that
        /// the block has a maximum time setting. If no events arrive in the
        /// specified interval.
        ///
        /// The <see cref="Poll"/> method performs the same operation except that the
        /// call never blocks. The return value in <c>Poll</c> must be examined
        /// to determine if an event was actually dispatched or not (returns <c>true</c>
        /// if an event was dispatched, <c>false</c> otherwise.)
        /// </summary>
        public void Dispatch()
        {
            // A timeout of -1 blocks until an event arrives.
            this.TimedDispatch(TimeoutValue.WaitForever);
        }

        /// <summary>
        /// <c>TimedDispatch</c> dispatches events from this queue. If no event
        /// are on the queue then the call blocks until a new event arrives.
        /// The block portion is key. TIBCO Rendezvous classes can only dispatch
        /// from one thread at any one time.
        ///
        /// The <c>TimedDispatch</c> performs the same function except that
        /// the block has a maximum time setting. If no events arrive in the
        /// specified interval.
        ///
        /// The <see cref="Poll"/> method performs the same operation except that the
        /// call never blocks. The return value in <c>Poll</c> must be examined
        /// to determine if an event was actually dispatched or not (returns <c>true</c>
        /// if an event was dispatched, <c>false</c> otherwise.)
        /// </summary>
        /// <param name="timeout">Maximum amount of time to wait. The <c>timeout</c> is given in seconds and
        /// may have a fractional component. The fractional component
        /// provides for a sub-second wait.</param>
        /// <returns><c>Boolean</c> True is an event was dispatched, false otherwise.</returns>
        public bool TimedDispatch(double timeout)
        {
            try
            {
                Status rc = Status.OK;

                rc = tibrvQueue_TimedDispatch(this.id,timeout);

                System.GC.KeepAlive(this);
                // Timeout is not an error. It only yields false, and every other non-OK status
                // throws.
                switch (rc)
                {
                    case Status.OK:
                    case Status.Timeout:
                        return (rc == Status.OK);
                    default:
                        throw new RendezvousException(rc);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// <c>Poll</c> dispatches events from this queue. If no events are
        /// already on the queue then the call returns without blocking.
        ///
        /// <c>Poll</c> is equivalent to calling <c>TimedDispatch</c>
        /// with <c>0.0</c> given as the argument.
        ///
        /// The <c>Dispatch</c> method performs the same function
        /// except that it blocks until an event arrives.
        ///
        /// The <see cref="TimedDispatch"/> performs the same function except that
        /// the block has a maximum time setting. If no events arrive in the
        /// specified interval.
        /// </summary>
        public bool Poll()
        {
            // A zero timeout returns at once, whether or not an event was dispatched.
            return(this.TimedDispatch(TimeoutValue.NoWait));
        }
        /// <value>
        /// Returns the number of events on the queue.
        /// </value>
        public uint Count
        {
            get {
                uint count = 0;

                Status rc = Status.OK;
                rc = tibrvQueue_GetCount(this.id,out count);
                System.GC.KeepAlive(this);

                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
                return count;
            }
        }
        /// <value>
        /// <c>Name</c> is the name of this queue. Only useful
        /// when debugging. Does not need to be unique.
        /// </value>
        public string Name
        {
            get {
                System.IntPtr name;

                Status rc = Status.OK;
                rc = tibrvQueue_GetName(this.id,out name);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
                return(Environment.DecodeString(name));
            }
            set {
                System.IntPtr name;
                // The name buffer is freed after the call, whatever the status.
                name = Environment.EncodeString(value);

                Status rc = Status.OK;
                rc = tibrvQueue_SetName(this.id,name);
                System.GC.KeepAlive(this);

                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(name);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }
        /// <value>
        /// <c>Priority</c> is the queue's message processing priority. When a lower
        /// priority queue has events waiting and when a higher priority
        /// queue has events waiting, the events on the higher priority queue get
        /// processed first.
        /// </value>
        public uint Priority
        {
            get {
                uint priority;

                Status rc = Status.OK;

                rc = tibrvQueue_GetPriority(this.id,out priority);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
                return(priority);
            }
            set {
                Status rc = Status.OK;
                rc = tibrvQueue_SetPriority(this.id,value);
                System.GC.KeepAlive(this);

                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }
        public LimitPolicy LimitPolicy
        {
            get {
                uint maxEvents,discardAmount;
                int limitPolicyStrategy;
                Status rc = Status.OK;
                rc = tibrvQueue_GetLimitPolicy(this.id,out limitPolicyStrategy,out maxEvents,out discardAmount);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
                // Native values pass through the LimitPolicy constructor, so its zero-value checks
                // apply to what the native side returns as well.
                return new LimitPolicy(TIBCO.Rendezvous.LimitPolicy.getStrategyFromInt(limitPolicyStrategy),maxEvents,discardAmount);
            }
            set {
                // A null value throws NullReferenceException here, before any native call is made.
                int limitPolicyStrategy = TIBCO.Rendezvous.LimitPolicy.getIntFromStrategy(value.strategy);
                Status rc = Status.OK;
                rc = tibrvQueue_SetLimitPolicy(this.id,limitPolicyStrategy,value.maxEvents,value.discardAmount);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }
    }
}
