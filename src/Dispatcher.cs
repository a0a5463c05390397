// description:  This is the core module for implementing a dispatcher.
//               A dispatcher object contains a thread that dispatches
//               Queue or QueueGroup objects.

namespace TIBCO.Rendezvous
{
  using System;
  using System.Runtime.InteropServices;
  using System.Threading;
  using System.Security;

  /// <summary>
  /// This is the core class for implementing a dispatcher.
  /// A dispatcher object contains a thread that dispatches Queue or QueueGroup objects.
  /// </summary>
  public class Dispatcher
  {
    #region Constants

    internal const double NO_TIMEOUT = -1.0;
    #endregion


    #region Member Fields

    internal IDispatchable dispatchable;
    internal Thread dispatcherThread;
    internal System.IntPtr threadKey;
    internal ManualResetEvent pauseEvent;
    internal ManualResetEvent shutdownEvent;
    internal bool destroyed;
    /// <summary>
    /// NO_TIMEOUT (-1.0) selects blocking Dispatch; any other value uses TimedDispatch and the
    /// thread ends on the first timeout.
    /// </summary>
    internal double timeout = NO_TIMEOUT;
    #endregion

        #region Native method imports
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
        internal static extern Status _tibrvDispatchable_SetThreadKey(System.IntPtr dispatchable);

        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
        internal static extern Status _tibrvDispatchable_Signal(uint dispatchable);
        #endregion // Native method imports


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Dispatcher"/> class which contains a thread
        /// that dispatches the specified dispatchable.
        /// This constructor calls Dispatcher(dispatchable, "Tibrv_Dispatcher", <see cref="NO_TIMEOUT"/>).
        /// </summary>
        /// <param name="dispatchable">Specifies the dispatchable to run (a Queue or QueueGroup object).</param>
        public Dispatcher(IDispatchable dispatchable)
                  : this(dispatchable, @"Tibrv_Dispatcher", Dispatcher.NO_TIMEOUT) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="Dispatcher"/> class which contains a thread
        /// that dispatches the specified dispatchable.
        /// This constructor calls Dispatcher(dispatchable, "Tibrv_Dispatcher", timeout).
        /// </summary>
        /// <param name="dispatchable">Specifies the dispatchable to run (a Queue or QueueGroup object).</param>
        /// <param name="timeout">Specifies the timeout for dispatch the dispatchable.</param>
        public Dispatcher(IDispatchable dispatchable, double timeout)
                  : this(dispatchable, @"Tibrv_Dispatcher", timeout) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="Dispatcher"/> class which contains a thread
        /// that dispatches the specified dispatchable.
        /// This constructor calls Dispatcher(dispatchable, name, <see cref="NO_TIMEOUT"/>).
        /// </summary>
        /// <param name="dispatchable">Specifies the dispatchable to run (a Queue or QueueGroup object).</param>
        /// <param name="name">Specifies the name of the dispatcher thread. This will be the value of the thread's Name property.</param>
        public Dispatcher(IDispatchable dispatchable, string name)
                  : this(dispatchable, name, Dispatcher.NO_TIMEOUT) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="Dispatcher"/> class which contains a thread
        /// that dispatches the specified dispatchable.
        /// </summary>
        /// <param name="dispatchable">Specifies the dispatchable to run (a Queue or QueueGroup object).</param>
        /// <param name="name">Specifies the name of the dispatcher thread. This will be the value of the thread's Name property.</param>
        /// <param name="timeout">Specifies the timeout for dispatch the dispatchable.</param>
        public Dispatcher(IDispatchable dispatchable, string name, double timeout)
        {
          this.dispatchable = dispatchable;

        dispatcherThread = new Thread(new ThreadStart(this.run))
        {
            Name = name
        };

        this.timeout = timeout;

          // The pause event starts set so the thread dispatches immediately; shutdown starts
          // unset.
          pauseEvent = new ManualResetEvent(true);
          shutdownEvent = new ManualResetEvent(false);

          // Four bytes hold a native uint queue id; made here so Pause and Destroy find it before
          // the thread starts, and freed by the finalizer, so it outlives the thread.
          threadKey = Marshal.AllocHGlobal(4);
          dispatcherThread.Start();
        }

        ~Dispatcher()
    {
        try
        {
            Destroy();
        }
        catch
        { }
        Marshal.FreeHGlobal(threadKey);
    }

        #endregion


        #region Public Properties

        /// <summary> The dispatchable being dispatched.
        /// </summary>
        public IDispatchable Dispatchable
        {
          get { return dispatchable; }
        }

        /// <summary> Retrieves the name of the thread in this dispatcher object.
        /// </summary>
        public string Name
        {
          get { return dispatcherThread.Name; }
          set {}
        }

        #endregion // Public Properties


        #region Public Methods

        /// <summary>
        /// Writing the queue id into the thread key before signalling lets the native side
        /// associate the wake-up with this dispatcher thread; the key is reset to 0 afterwards.
        /// </summary>
        private void WakeUp() {
            uint native_queue_id = 0;
            if (dispatchable is Queue) {
                native_queue_id = ((Queue)dispatchable).id;
            }
            if (dispatchable is QueueGroup) {
                native_queue_id = ((QueueGroup)dispatchable).id;
            }
            unsafe
            {
                uint* threadKeyValue = (uint*)threadKey;
                *threadKeyValue = native_queue_id;
                Status rc = _tibrvDispatchable_Signal(native_queue_id);
                if (dispatchable is Queue) {
                    *threadKeyValue = 0;
                }
                if (dispatchable is QueueGroup) {
                    *threadKeyValue = 0;
                }
                System.GC.KeepAlive(dispatchable);

                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }

        /// <summary>
        /// Destroys this <see cref="Dispatcher"/> object.
        /// </summary>
        
        public void Destroy()
        {
            lock (this)
            {
                if (destroyed)
                    return;

                destroyed = true;
            }

            // Shutdown is set before pause is released so a paused thread wakes and sees shutdown
            // before dispatching again.
            shutdownEvent.Set();
            pauseEvent.Set();
            try {
                uint native_queue_id = 0;
                if (dispatchable is Queue) {
                    native_queue_id = ((Queue)dispatchable).id;
                }
                if (dispatchable is QueueGroup) {
                    native_queue_id = ((QueueGroup)dispatchable).id;
                }
                unsafe
                {
                    uint* threadKeyValue = (uint*)threadKey;
                    *threadKeyValue = native_queue_id;
                    // The signal unblocks a Dispatch waiting with no timeout; failures are ignored
                    // since the thread may already have exited.
                    _tibrvDispatchable_Signal(native_queue_id);
                }
            } catch (System.Exception) {}
            
            // Join skips the wait when called from the dispatcher thread itself, which would
            // otherwise deadlock.
            Join();
            System.GC.KeepAlive(dispatchable);
        }

        /// <summary>
        /// Pauses the <see cref="Dispatcher"/> thread and does not return until the thread is successfully paused.
        /// Signals all outstanding events and waits for the <see cref="Queue"/> to become empty.
        /// </summary>
        
        public void Pause()
        {
          // Resetting first and then waking the thread makes it return from its current dispatch
          // and block on the pause event.
          this.pauseEvent.Reset();
          this.WakeUp();
        }

        /// <summary>
        /// Resumes this <see cref="Dispatcher"/> thread so that it can go back to dispatching.
        /// </summary>
        
        public void Resume()
        {
          this.pauseEvent.Set();
        }

        /// <summary>
        /// Joins this <see cref="Dispatcher"/> thread to the calling thread.
        /// </summary>
        
        public void Join()
        {
          if(!Thread.CurrentThread.Equals(dispatcherThread))   //added as a check
            dispatcherThread.Join();
        }

        #endregion
        #region Protected Methods
        #pragma warning disable CA1303 // string literal should not be parameter

        internal void SendAdvisory(Status status)
        {
          Environment.IntraProcessTransport.SendAdvisory(
            "INFO",
            "SYSTEM",
            "DISPATCHER.THREAD_EXITED" + dispatcherThread.Name,
            RendezvousException.GetStatusText(status)
            );
        }
        #pragma warning restore CA1303 // string literal should not be parameter
        #endregion

        #region Thread Run Method

        internal void run()
        {
          try
          {
            unsafe
            {
                uint* threadKeyValue = (uint*)threadKey;
                if (dispatchable is Queue) {
                    *threadKeyValue = 0;
                } else if (dispatchable is QueueGroup) {
                    *threadKeyValue = 0;
                }
                Status rc = _tibrvDispatchable_SetThreadKey(threadKey);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
            while(true)
            {
              // The pause check comes before the shutdown check, which is why Destroy must set
              // both events.
              this.pauseEvent.WaitOne(Timeout.Infinite /*i.e., forever*/, false);
              if(this.shutdownEvent.WaitOne(0, false))
              {
                // dispatcher shutdown event was triggered, exit the dispatcher thread
                return;
              }

              if (timeout == Dispatcher.NO_TIMEOUT)
                dispatchable.Dispatch();
              else
              if (!dispatchable.TimedDispatch(timeout))
              {
                SendAdvisory(Status.Timeout);
                break;
              }
            }
          } catch (RendezvousException e) {
            try {
              // Failures to report are tolerated only for InvalidTransport, when the intra-process
              // transport is already gone.
              SendAdvisory(e.Status);
            } catch (RendezvousException ex) {
              // ignore failures to send the advisory message when the transport is invalid
              if (ex.Status != Status.InvalidTransport) throw ex;
            }
          } finally
          {
            lock (this)
            {
              // Marks the dispatcher destroyed when the thread exits on its own, so a later
              // Destroy does not signal again.
              destroyed = true;
            }
          }
        }
        #endregion
      }
}
