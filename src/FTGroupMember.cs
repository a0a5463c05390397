// description:  This is the module for fault-tolerant group members.
namespace TIBCO.Rendezvous
{
  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  #region FTGroupMemberToolbox
  internal class FTGroupMemberToolbox
  {
    [DllImport("tibrvft", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern Status tibrvftMember_Create(out uint nativeGroupMemberID, uint queue, TibrvftMemberCallbackDelegate tibrvftMemberCallbackDelegate, uint nativeTransportID, System.IntPtr groupName, [MarshalAs(UnmanagedType.U2)]UInt16 weight, [MarshalAs(UnmanagedType.U2)]UInt16 activeGoal, double heartbeatInterval, double preparationInterval, double activationInterval, System.IntPtr closure);

    [DllImport("tibrvft", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern Status tibrvftMember_SetWeight(uint nativeGroupMemberID, [MarshalAs(UnmanagedType.U2)]UInt16 weight);

    [DllImport("tibrvft", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern Status tibrvftMember_DestroyEx(uint nativeGroupMemberID, TibrvftMemberOnCompleteDelegate tibrvftMemberOnCompleteDelegate);

  }
  #endregion // FTGroupMemberToolbox

  #region ActionTokenReceivedEventArgs
  /// <summary>
  /// Event arguments for an ActionToken received event. This object is passed as an argument to event handlers
  /// of this type.
  /// </summary>
  public class ActionTokenReceivedEventArgs : System.EventArgs
  {
    internal string groupName;
    internal ActionToken actionToken;
    internal object closure;

    /// <summary>
    /// Name of the fault-tolerant group this event was provided to.
    /// </summary>
    public string GroupName
    {
      get { return (groupName); }
    }

    /// <summary>
    /// The action being requested.
    /// </summary>
    public ActionToken ActionToken
    {
      get { return (actionToken); }
    }

    /// <summary>
    /// The closure object attached to this object.
    /// </summary>
    public object Closure
    {
      get { return (closure); }
    }

    internal ActionTokenReceivedEventArgs(string groupName, ActionToken actionToken, object closure)
    {
      this.groupName   = groupName;
      this.actionToken = actionToken;
      this.closure     = closure;
    }
  }
  #endregion /// ActionTokenReceivedEventArgs

  #region FTGroupMember
  /// <summary>
  /// Object that represents a member of a fault-tolerant group.
  /// </summary>
  public class FTGroupMember
  {
    #region member fields
    internal const uint           INVALID_NATIVE_ID = 0;
    internal uint                 nativeID          = INVALID_NATIVE_ID;

    internal Queue    queue;
    internal Transport            transport;
    internal string               groupName;
    internal System.UInt16        weight;
    internal System.UInt16        activeGoal;
    internal double               heartbeatInterval;
    internal double               preparationInterval;
    internal double               activationInterval;
    internal object               closure;

    internal bool                 destroyed         = false;
    internal System.Runtime.InteropServices.GCHandle autoReference;//to protect from garbage collection

    internal TibrvftMemberCallbackDelegate tibrvftMemberCallbackDelegate;
    internal TibrvftMemberOnCompleteDelegate tibrvftMemberOnCompleteDelegate;
    #endregion // member fields

    #region member properties
    /// <summary>
    /// The queue associated with this fault-tolerant member.
    /// </summary>
    public Queue Queue
    {
      get { return queue; }
    }

    /// <summary>
    /// The transport associated with this fault-tolerant member.
    /// </summary>
    public Transport Transport
    {
      get { return transport; }
    }

    /// <summary>
    /// The group name that identifies the fault-tolerant group to which this member belongs.
    /// </summary>
    public string GroupName
    {
      get { return groupName; }
    }

    /// <summary>
    /// The weight of this member.
    /// </summary>
    public System.UInt16 Weight
    {
      get { return weight; }
      set {
        // The native weight is updated first; the cached field changes only if that call succeeds.
        Status rc = FTGroupMemberToolbox.tibrvftMember_SetWeight(nativeID, value);
        if (rc != Status.OK)
            throw new RendezvousException(rc);

        weight = value;
      }
    }
    #endregion // member properties

    #region event registrations

    /// <summary>
    /// Registers an event for a fault-tolerant group to be activated.
    /// </summary>
    public event ActionTokenReceivedEventHandler ActionTokenReceived;
    #endregion // event registrations

    #region constructors/destructors
    /// <summary>
    /// Constructor for the fault-tolerant group member. <br/><br/>More information about fault-tolerant groups can be found in the TIBCO Rendezvous
    /// Concepts and TIBCO Rendezvous User's Guide manuals.
    /// </summary>
    /// <param name="queue">specifies the queue to which ActionTokenReceivedEvents will be dispatched (note that you dispatch off the QUEUE, not this group member object). Can be null</param>
    /// <param name="actionTokenReceivedEventHandler">specifies the receiver delegate to receive ActionToken events. Can be null.</param>
    /// <param name="transport">specifies the transport to use for all communication with this group.</param>
    /// <param name="groupName">specifies the group name that identifies the group of fault-tolerant members.</param>
    /// <param name="weight">specifies the weight of this group member. Weight indicates the preference for this group member to become active relative to other members.</param>
    /// <param name="activeGoal">specifies the number of members of this group that can be simultaneously active. This allows load-balanced fault-tolerant groups, where for say an active goal of two, the two most-quickly responsive group members would activate. If one fails, the next most quickly responsive would therefore activate. For most groups, the active goal should be 1.</param>
    /// <param name="heartbeatInterval">specifies the interval at which this member broadcasts a heartbeat, announcing its weight and state.</param>
    /// <param name="preparationInterval">specifies how long a member who receives a "heartbeat" from the active node is allowed to attempt to prepare for action before it must activate.</param>
    /// <param name="activationInterval">specifies how long a member who receives a "transitioning" notification has to prepare for action before it must activate.</param>
    /// <param name="closure">specifies the closure to be returned with receiver callbacks.</param>
    /// @throws RendezvousException if receiver could not be established
    public FTGroupMember(
      Queue queue,
      ActionTokenReceivedEventHandler actionTokenReceivedEventHandler,
      Transport transport,
      string groupName,
      System.UInt16 weight,
      System.UInt16 activeGoal,
      double heartbeatInterval,
      double preparationInterval,
      double activationInterval,
      object closure)
    {
      this.queue               = queue;
      // A null handler leaves the event empty, and TibrvftMemberCallback then skips it.
      if (actionTokenReceivedEventHandler != null)
        ActionTokenReceived      += actionTokenReceivedEventHandler;
      this.transport           = transport;
      this.groupName           = groupName;
      this.weight              = weight;
      this.activeGoal          = activeGoal;
      this.heartbeatInterval   = heartbeatInterval;
      this.preparationInterval = preparationInterval;
      this.activationInterval  = activationInterval;
      this.closure             = closure;

      System.IntPtr pGroupName = Environment.EncodeString(groupName);

      Status rc = Status.OK;
      try
      {
        // The callback delegate is stored in a field so it outlives this call while the native
        // member can still invoke it; a null queue stands for the default queue, and transport
        // must be non-null since its id is read here.
        rc = FTGroupMemberToolbox.tibrvftMember_Create(
          out nativeID,
          (this.queue ?? Queue.Default).id,
          tibrvftMemberCallbackDelegate = new TibrvftMemberCallbackDelegate(this.TibrvftMemberCallback),
          this.transport.id,
          pGroupName,
          weight, activeGoal,
          heartbeatInterval, preparationInterval, activationInterval,
          System.IntPtr.Zero);
        System.GC.KeepAlive(this.queue);
        System.GC.KeepAlive(this.transport);

        if (rc != Status.OK)
          throw new RendezvousException(rc);
      }
      finally
      {
        // The group name buffer is freed in finally so it is released even when creation fails.
        Marshal.FreeCoTaskMem(pGroupName);
      }

      destroyed = false;
    }

    /// <summary>
    /// Destructor. Automatically called by the garbage collector and destroys this FTGroupMember object.
    /// </summary>
    ~FTGroupMember()
    {
      // nativeID stays INVALID_NATIVE_ID (0) after a failed create or completed destruction, so
      // only live members are destroyed here.
      if (nativeID != INVALID_NATIVE_ID)
      {
        try
        {
          Destroy();
        }
        catch
        {}
      }

    }
    #endregion // constructors/destructors

    #region instance methods
    /// <summary>
    /// Destroys this FTGroupMember object. <br/><br/>This call WILL NOT return until the object has been destroyed.
    /// If the object is still busy (for example, a <see cref="ActionTokenReceivedEventHandler"/> is still executing) the
    /// destruction of the underlying native object will remain pending until
    /// the outstanding event handler is complete.
    /// </summary>
    
    public void Destroy()
    {
        lock (this)
        {
            if (!destroyed)
            {
                destroyed = true;
                // The GC handle keeps this member alive until TibrvftMemberOnComplete runs, since
                // native destruction may wait for a running handler.
                autoReference = System.Runtime.InteropServices.GCHandle.Alloc(this, System.Runtime.InteropServices.GCHandleType.Normal);
                Status rc = Status.OK;

                // The completion delegate is stored in a field, so autoReference keeps it alive
                // until the native side calls it.
                if ((rc = FTGroupMemberToolbox.tibrvftMember_DestroyEx(nativeID, tibrvftMemberOnCompleteDelegate = new TibrvftMemberOnCompleteDelegate(this.TibrvftMemberOnComplete))) != Status.OK)
                {
                    // On failure no completion callback will come, so the handle is freed here;
                    // InvalidArgument means the member was already gone and is not reported.
                    autoReference.Free();
                    if (rc == Status.InvalidArgument)
                        return;
                    else
                        throw new RendezvousException(rc);
                }
            }
        }
    }
    #endregion // instance methods

    #region protected methods and callbacks
    private void TibrvftMemberCallback(uint nativeFTGroupMemberID, System.IntPtr groupName, byte actionToken, System.IntPtr closure)
    {
      // read the action token and call user-supplied delegate
      if (ActionTokenReceived != null)
        ActionTokenReceived(this, new ActionTokenReceivedEventArgs(Environment.DecodeString(groupName, OsHelper.StringLen(groupName)), (ActionToken)actionToken, this.closure));
    }

    private void TibrvftMemberOnComplete(uint nativeFTGroupMemberID, System.IntPtr closure)
    {
      // Clearing the id stops the finalizer from calling Destroy again once the native member is
      // gone.
      nativeID = INVALID_NATIVE_ID; // prepare this object for garbage collection
      if (autoReference.IsAllocated)
            autoReference.Free();
    }
    #endregion // protected methods and callbacks
  }
  #endregion // FTGroupMember
}
