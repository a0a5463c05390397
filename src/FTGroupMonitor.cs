// description:  This is the module for monitors of fault-tolerant groups.
namespace TIBCO.Rendezvous
{
  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  #region FTGroupMonitorToolbox
  /// <summary>
  /// Holds the native create and destroy entry points. Create writes out a native id, and destroy
  /// later takes that same id.
  /// </summary>
  internal class FTGroupMonitorToolbox
  {
    [DllImport("tibrvft", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern Status tibrvftMonitor_Create(out uint nativeGroupMonitorID, uint queue, TibrvftMonitorCallbackDelegate tibrvftMonitorCallbackDelegate, uint nativeTransportID, System.IntPtr groupName, double lostInterval, System.IntPtr closure);

    [DllImport("tibrvft", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern Status tibrvftMonitor_DestroyEx(uint nativeGroupMonitorID, TibrvftMonitorOnCompleteDelegate tibrvftMonitorOnCompleteDelegate);
  }
  #endregion // FTGroupMonitorToolbox

  #region GroupStateChangedEventArgs
  /// <summary>
  /// Carries one group state report: the decoded group name, the active member count and the
  /// closure given to the monitor's constructor. The closure is the managed object, not the native
  /// closure pointer.
  /// </summary>
  public class GroupStateChangedEventArgs : System.EventArgs
  {
    internal string groupName;
    internal uint numberOfActiveMembers;
    internal object closure;

    public string GroupName
    {
      get { return (groupName); }
    }

    public uint NumberOfActiveMembers
    {
      get { return (numberOfActiveMembers); }
    }

    public object Closure
    {
      get { return (closure); }
    }

    internal GroupStateChangedEventArgs(string groupName, uint numberOfActiveMembers, object closure)
    {
      this.groupName             = groupName;
      this.numberOfActiveMembers = numberOfActiveMembers;
      this.closure               = closure;
    }
  }
  #endregion // GroupStateChangedEventArgs

  #region FTGroupMonitor
  /// <summary>
  /// Watches a fault-tolerant group through a native monitor and raises GroupStateChanged with the
  /// active member count when the queue dispatches the report. Teardown happens in two stages.
  /// Destroy starts the native teardown and pins this object. The completion callback then clears
  /// nativeID and unpins the object.
  /// </summary>
  public class FTGroupMonitor
  {
    #region member fields
    internal const uint           INVALID_NATIVE_ID = 0;
    /// <summary>
    /// Zero means no native monitor exists. The finalizer calls Destroy only while the id is
    /// nonzero.
    /// </summary>
    internal uint                 nativeID          = INVALID_NATIVE_ID;

    internal Queue                queue;
    internal Transport            transport;
    internal string               groupName;
    internal double               lostInterval;
    internal object               closure;

    internal bool                 destroyed         = false;
    /// <summary>
    /// Holds a strong handle from Destroy until the completion callback, so the object stays
    /// reachable while native code may still call into it.
    /// </summary>
    internal System.Runtime.InteropServices.GCHandle autoReference;//to protect from garbage collection

    /// <summary>
    /// Native code keeps only a function pointer, so this field is what stops the callback delegate
    /// from being collected while the monitor lives.
    /// </summary>
    internal TibrvftMonitorCallbackDelegate tibrvftMonitorCallbackDelegate;
    #endregion // member fields

    #region event registrations

    public event GroupStateChangedEventHandler GroupStateChanged;
    #endregion // event registrations

    #region constructors/destructors
    public FTGroupMonitor(
      Queue queue,
      GroupStateChangedEventHandler groupStateChangedEventHandler,
      Transport transport,
      string groupName,
      double lostInterval,
      object closure)
    {
      this.queue               = queue;
      if (groupStateChangedEventHandler != null)
        GroupStateChanged       += groupStateChangedEventHandler;
      this.transport           = transport;
      this.groupName           = groupName;
      this.lostInterval        = lostInterval;
      this.closure             = closure;

      // The encoded name buffer is released in the finally block, whether create succeeds or
      // throws.
      System.IntPtr pGroupName = Environment.EncodeString(groupName);

      Status rc = Status.OK;
      try
      {
        rc = FTGroupMonitorToolbox.tibrvftMonitor_Create(
          out nativeID,
          this.queue.id,
          tibrvftMonitorCallbackDelegate = new TibrvftMonitorCallbackDelegate(this.TibrvftMonitorCallback),
          this.transport.id,
          pGroupName,
          lostInterval,
          System.IntPtr.Zero);
        // Keeps the queue and transport reachable until create has read their ids.
        System.GC.KeepAlive(this.queue);
        System.GC.KeepAlive(this.transport);

        // A failing status throws with that status. For example, ArgumentChecks shows that a lost
        // interval of zero is refused with InvalidArgument.
        if (rc != Status.OK)
          throw new RendezvousException(rc);
      }
      finally
      {
        Marshal.FreeCoTaskMem(pGroupName);
      }

      destroyed = false;
    }

    ~FTGroupMonitor()
    {
      // A finalizer must not throw, so any exception from Destroy is swallowed here.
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

    public void Destroy()
    {
        // Under the lock, only the first call gets past the destroyed flag; later calls return
        // without doing anything. The flag is set before the native call and stays set even if
        // that call fails.
        lock (this)
        {
            if (!destroyed)
            {
                destroyed = true;
                // The pin is taken before DestroyEx, so the object is already held if the
                // completion callback arrives while DestroyEx is still running.
                autoReference = System.Runtime.InteropServices.GCHandle.Alloc(this, System.Runtime.InteropServices.GCHandleType.Normal);
                Status rc = Status.OK;

                if ((rc = FTGroupMonitorToolbox.tibrvftMonitor_DestroyEx(nativeID, new TibrvftMonitorOnCompleteDelegate(this.TibrvftMonitorOnComplete))) != Status.OK)
                {
                    // On failure no completion callback will release the pin, so it is released
                    // here.
                    autoReference.Free();
                    // InvalidArgument from DestroyEx returns quietly; every other failure status
                    // is rethrown.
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
    private void TibrvftMonitorCallback(uint nativeFTGroupMonitorID, System.IntPtr groupName, uint numActiveMembers, System.IntPtr closure)
    {
      // The event is raised only when a handler is subscribed. StringLen supplies the length of
      // the native name for decoding.
      if (GroupStateChanged != null)
        GroupStateChanged(this, new GroupStateChangedEventArgs(Environment.DecodeString(groupName, OsHelper.StringLen(groupName)), numActiveMembers, this.closure));
    }

    private void TibrvftMonitorOnComplete(uint nativeFTGroupMonitorID, System.IntPtr closure)
    {
      // Clearing the id stops the finalizer from calling Destroy again. Freeing the handle makes
      // the object collectable.
      nativeID = INVALID_NATIVE_ID; // prepare this object for garbage collection
      if (autoReference.IsAllocated)
            autoReference.Free();
    }
    #endregion // protected methods and callbacks
  }
  #endregion // FTGroupMonitor
}
