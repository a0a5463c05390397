// description:  This is the module for certified messaging transports.

namespace TIBCO.Rendezvous
{
  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  /// <summary>
  /// Represents a sender-aware <see cref="NetTransport"/>.
  /// </summary>
  /// <seealso cref="Transport"/>
  public class CMTransport : Transport
  {
    internal NetTransport baseTransport;
    internal TibrvcmTransportOnComplete tibrvcmTransportOnComplete;
    internal bool destroyed = false;
    internal GCHandle autoReference;// to prevent garbage collection

#region native method imports    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_Create(out uint cmTransport, uint transport, System.IntPtr cmName, bool requestOld, System.IntPtr ledgerName, bool syncLedger, System.IntPtr relayAgent);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_AddListener(uint cmTransport, System.IntPtr cmName, System.IntPtr subject);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_RemoveListener(uint cmTransport, System.IntPtr cmName, System.IntPtr subject);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_AllowListener(uint cmTransport, System.IntPtr cmName);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_DisallowListener(uint cmTransport, System.IntPtr cmName);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_ConnectToRelayAgent(uint cmTransport);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_DisconnectFromRelayAgent(uint cmTransport);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_RemoveSendState(uint cmTransport, System.IntPtr subject);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_SyncLedger(uint cmTransport);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_Send(uint transport, System.IntPtr messageHandle);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_SendRequest(uint transport, System.IntPtr messageHandle, out System.IntPtr replyHandle, double timeout);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_SendReply(uint transport, System.IntPtr replyMessageHandle, System.IntPtr requestMessageHandle);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_Destroy(uint cmTransport);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_DestroyEx(uint cmTransport, TibrvcmTransportOnComplete completionFunction, System.IntPtr closure);    

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetTransport(uint cmTransport, out uint transport);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetName(uint cmTransport, out System.IntPtr cmName);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetRequestOld(uint cmTransport, out bool requestOld);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetLedgerName(uint cmTransport, out System.IntPtr ledgerName);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetSyncLedger(uint cmTransport, out bool syncLedger);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetRelayAgent(uint cmTransport, out System.IntPtr relayAgent);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_GetDefaultCMTimeLimit(uint cmTransport, out double timeLimit);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_SetDefaultCMTimeLimit(uint cmTransport, double timeLimit);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_ReviewLedger(uint cmTransport, TibrvcmReviewCallbackDelegate callback, System.IntPtr subject, System.IntPtr closure);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_ExpireMessages(uint cmTransport, System.IntPtr subject, ulong sequenceNumber);
    
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvcmTransport_SetPublisherInactivityDiscardInterval(uint cmTransport, int timelimit);
    
#endregion // native method imports
    
    /// <summary>
    /// Initializes a new instance of the <see cref="CMTransport"/> class.
    /// This constructor creates a sender-aware <see cref="NetTransport"/> with default settings.
    /// </summary>
    /// <param name="netTransport">Specifies the underlying transport.</param>
    public CMTransport(NetTransport netTransport)
      : this(netTransport, null, false, null, false, null) {}
    
    /// <summary>
    /// Initializes a new instance of the <see cref="CMTransport"/> class.
    /// This constructor creates a sender-aware <see cref="NetTransport"/>.
    /// </summary>
    /// <param name="netTransport">Specifies the underlying transport.</param>
    /// <param name="cmName">Specifies the certified messaging name or null to use none.</param>
    /// <param name="requestOld">Specifies whether or not to request unretained messages.</param>
    public CMTransport(NetTransport netTransport, string cmName, bool requestOld)
      : this(netTransport, cmName, requestOld, null, false, null) {}

    /// <summary>
    /// Initializes a new instance of the <see cref="CMTransport"/> class.
    /// This constructor creates a sender-aware <see cref="NetTransport"/>.
    /// </summary>
    /// <param name="netTransport">Specifies the underlying transport.</param>
    /// <param name="cmName">Specifies the certified messaging name or null to use none.</param>
    /// <param name="requestOld">Specifies whether or not to request unretained messages.</param>
    /// <param name="ledgerName">Specifies the name of the ledger file or null if no ledger file is to be used.</param>
    /// <param name="syncLedger">Specifies whether or a syncLedger sweep is to be performed.</param>
    public CMTransport(NetTransport netTransport, string cmName, bool requestOld, string ledgerName, bool syncLedger)
      : this(netTransport, cmName, requestOld, ledgerName, syncLedger, null) {}
    
    /// <summary>
    /// Initializes a new instance of the <see cref="CMTransport"/> class.
    /// This constructor creates a sender-aware <see cref="NetTransport"/>.
    /// </summary>
    /// <param name="netTransport">Specifies the underlying transport.</param>
    /// <param name="cmName">Specifies the certified messaging name or null to use none.</param>
    /// <param name="requestOld">Specifies whether or not to request unretained messages.</param>
    /// <param name="ledgerName">Specifies the name of the ledger file or null if no ledger file is to be used.</param>
    /// <param name="syncLedger">Specifies whether or a syncLedger sweep is to be performed.</param>
    /// <param name="relayAgent">Specifies the network interface address or name to use to connect to the relay agent. Usually null.</param>
    public CMTransport(NetTransport netTransport, string cmName, bool requestOld, string ledgerName, bool syncLedger, string relayAgent)
      : base(INVALID_TRANSPORT)
    {
      // The wrapped transport is held here so the managed NetTransport outlives this certified
      // transport, whose native handle refers to it.
      baseTransport = netTransport;

      uint nativeTransport;
      System.IntPtr pCmName    = Environment.EncodeString(cmName);
      System.IntPtr pLedgerName= Environment.EncodeString(ledgerName);
      System.IntPtr pRelayAgent= Environment.EncodeString(relayAgent);
      // A null name, ledger or relay agent is passed through as encoded, so each option can be
      // left unset; the native call receives only netTransport.id, not the managed object.
      Status rc = tibrvcmTransport_Create(out nativeTransport, netTransport.id, pCmName, requestOld, pLedgerName, syncLedger, pRelayAgent);
      // Keeps netTransport reachable until the native create has used its id, so its finalizer
      // cannot destroy the native transport mid-call.
      System.GC.KeepAlive(netTransport);
      // The encoded strings are freed before the status check so they are released on failure as
      // well as success.
      Marshal.FreeCoTaskMem(pCmName);
      Marshal.FreeCoTaskMem(pLedgerName);
      Marshal.FreeCoTaskMem(pRelayAgent);
      if (rc != Status.OK)
        throw new RendezvousException(rc);

      // id stays 0 until creation succeeds, so a failed constructor leaves an object whose
      // finalizer skips Destroy.
      id = nativeTransport;
    }

    internal CMTransport(uint id)
      : base(id)
    {}
    
    /// <summary>
    /// Destructor. Automatically called by garbage collector. Destroys the object.
    /// </summary>
    ~CMTransport()
    {
      // An id of 0 means creation failed or the completion callback already ran, so there is
      // nothing native left to destroy.
      if (id != INVALID_TRANSPORT)
      {
        try
        {
          // Exceptions are swallowed because a throw from a finalizer would end the process.
          Destroy();
        }
        catch 
        {}
      }
    }

    /// <summary>
    /// Gets the underlying <see cref="NetTransport"/>.
    /// </summary>
    public NetTransport BaseTransport
    {
      get { return baseTransport; }
    }

    /// <summary>
    /// Gets the certified messaging name of this transport.
    /// </summary>
    public string Name
    {
      get
      {
        System.IntPtr pName;
        Status rc = tibrvcmTransport_GetName(id, out pName);
        // Each getter keeps this alive until the native call returns, so the finalizer cannot
        // destroy the handle while it is in use.
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        // The returned name pointer is only decoded, never freed here, so the native side keeps
        // ownership of that memory.
        return Environment.DecodeString(pName);
      }
    }

    /// <summary>
    /// Gets whether unretained messages are requested.
    /// </summary>
    public virtual bool RequestOld
    {
      get
      {
        bool requestOld;
        Status rc = tibrvcmTransport_GetRequestOld(id, out requestOld);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        return requestOld;
      }
    }

    /// <summary>
    /// Gets the name of the ledger file.
    /// </summary>
    public virtual string LedgerName
    {
      get
      {
        System.IntPtr pLedgerName;
        Status rc = tibrvcmTransport_GetLedgerName(id, out pLedgerName);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        return Environment.DecodeString(pLedgerName);
      }
    }

    /// <summary>
    /// Gets whether the ledger is written synchronously.
    /// </summary>
    public virtual bool SynchronizeLedger
    {
      get
      {
        bool syncLedger;
        Status rc = tibrvcmTransport_GetSyncLedger(id, out syncLedger);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        return syncLedger;
      }
    }

    /// <summary>
    /// Gets the relay agent of this transport.
    /// </summary>
    public virtual string RelayAgent
    {
      get
      {
        System.IntPtr pRelayAgent;
        Status rc = tibrvcmTransport_GetRelayAgent(id, out pRelayAgent);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        return Environment.DecodeString(pRelayAgent);
      }
    }

    /// <summary>
    /// Gets or sets the default time limit of outbound certified messages.
    /// </summary>
    public virtual double DefaultTimeLimit
    {
      get
      {
        double timeLimit;
        Status rc = tibrvcmTransport_GetDefaultCMTimeLimit(id, out timeLimit);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        return timeLimit;
      }
      set
      {
        Status rc = tibrvcmTransport_SetDefaultCMTimeLimit(id, value);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);
      }
    }

    /// <summary>
    /// Pre-registers an anticipated listener for a subject.
    /// </summary>
    /// <param name="cmName">Specifies the certified messaging name of the listener.</param>
    /// <param name="subject">Specifies the subject.</param>
    public virtual void AddListener(string cmName, string subject)
    {
      System.IntPtr pCmName  = Environment.EncodeString(cmName);
      System.IntPtr pSubject = Environment.EncodeString(subject);
      Status rc = tibrvcmTransport_AddListener(id, pCmName, pSubject);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pCmName);
      Marshal.FreeCoTaskMem(pSubject);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Unregisters a listener for a subject.
    /// </summary>
    /// <param name="cmName">Specifies the certified messaging name of the listener.</param>
    /// <param name="subject">Specifies the subject.</param>
    public virtual void RemoveListener(string cmName, string subject)
    {
      System.IntPtr pCmName  = Environment.EncodeString(cmName);
      System.IntPtr pSubject = Environment.EncodeString(subject);
      Status rc = tibrvcmTransport_RemoveListener(id, pCmName, pSubject);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pCmName);
      Marshal.FreeCoTaskMem(pSubject);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Allows a listener to register for certified delivery.
    /// </summary>
    /// <param name="cmName">Specifies the certified messaging name of the listener.</param>
    public virtual void AllowListener(string cmName)
    {
      System.IntPtr pCmName = Environment.EncodeString(cmName);
      Status rc = tibrvcmTransport_AllowListener(id, pCmName);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pCmName);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Disallows a listener to register for certified delivery.
    /// </summary>
    /// <param name="cmName">Specifies the certified messaging name of the listener.</param>
    public virtual void DisallowListener(string cmName)
    {
      System.IntPtr pCmName = Environment.EncodeString(cmName);
      Status rc = tibrvcmTransport_DisallowListener(id, pCmName);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pCmName);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Connects this transport to its relay agent.
    /// </summary>
    public virtual void ConnectToRelayAgent()
    {
      Status rc = tibrvcmTransport_ConnectToRelayAgent(id);
      System.GC.KeepAlive(this);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Disconnects this transport from its relay agent.
    /// </summary>
    public virtual void DisconnectFromRelayAgent()
    {
      Status rc = tibrvcmTransport_DisconnectFromRelayAgent(id);
      System.GC.KeepAlive(this);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Removes the send state of a subject.
    /// </summary>
    /// <param name="subject">Specifies the subject.</param>
    public virtual void RemoveSendState(string subject)
    {
      System.IntPtr pSubject = Environment.EncodeString(subject);
      Status rc = tibrvcmTransport_RemoveSendState(id, pSubject);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pSubject);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Expires the ledger messages of a subject up to a sequence number.
    /// </summary>
    /// <param name="subject">Specifies the subject.</param>
    /// <param name="sequenceNumber">Specifies the last sequence number to expire.</param>
    public virtual void ExpireMessages(string subject, ulong sequenceNumber)
    {
      System.IntPtr pSubject = Environment.EncodeString(subject);
      Status rc = tibrvcmTransport_ExpireMessages(id, pSubject, sequenceNumber);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pSubject);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Reviews the ledger entries of a subject.
    /// </summary>
    /// <param name="reviewLedgerDelegate">Specifies the delegate called for each ledger entry.</param>
    /// <param name="subject">Specifies the subject.</param>
    /// <param name="closure">Specifies the closure passed to the delegate.</param>
    public virtual void ReviewLedger(ReviewLedgerDelegate reviewLedgerDelegate, string subject, object closure)
    {
      CMReviewLedgerInfo reviewInfo = new CMReviewLedgerInfo();
      reviewInfo.closure = closure;
      reviewInfo.reviewLedgerDelegate = reviewLedgerDelegate;
      reviewInfo.cmTransport = this;
      reviewInfo.subject = subject;
      // One Message is reused for every ledger entry; the callback points it at each native entry
      // in turn instead of allocating a wrapper per entry.
      reviewInfo.funnelMessage = new Message();

      // The delegate is held in a local and kept alive below, because the native side calls it
      // synchronously during ReviewLedger and a collected delegate would crash that call.
      TibrvcmReviewCallbackDelegate callback = new TibrvcmReviewCallbackDelegate(reviewInfo.TibrvcmReviewCallback);
      System.IntPtr pSubject = Environment.EncodeString(subject);
      // Closure is passed as Zero because the managed closure travels in reviewInfo, not through
      // native memory.
      Status rc = tibrvcmTransport_ReviewLedger(id, callback, pSubject, System.IntPtr.Zero);
      System.GC.KeepAlive(callback);
      System.GC.KeepAlive(reviewInfo.funnelMessage);
      System.GC.KeepAlive(reviewInfo);
      System.GC.KeepAlive(this);
      Marshal.FreeCoTaskMem(pSubject);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Synchronizes the ledger file now.
    /// </summary>
    public virtual void SynchronizeLedgerNow()
    {
      Status rc = tibrvcmTransport_SyncLedger(id);
      System.GC.KeepAlive(this);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Sends a certified message.
    /// </summary>
    /// <param name="message">Specifies the message to send.</param>
    public override void Send(Message message)
    {
      Status rc = tibrvcmTransport_Send(id, message.nativeMessage);
      System.GC.KeepAlive(this);
      System.GC.KeepAlive(message);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Sends a certified request and waits for the reply.
    /// </summary>
    /// <param name="request">Specifies the request message.</param>
    /// <param name="timeout">Specifies how long to wait for the reply.</param>
    /// <returns>The reply, or null if the wait timed out.</returns>
    public override Message SendRequest(Message request, double timeout)
    {
      System.IntPtr replyHandle;
      Status rc = tibrvcmTransport_SendRequest(id, request.nativeMessage, out replyHandle, timeout);
      System.GC.KeepAlive(this);
      System.GC.KeepAlive(request);
      if (rc == Status.OK)
      {
        // A labeled reply is wrapped as CMMessage so callers can read its certified fields;
        // anything else becomes a plain Message.
        if (CMMessage.isMessageLabeled(replyHandle))
          return new CMMessage(replyHandle);
        return new Message(replyHandle);
      }
      // A timeout is reported as null rather than an exception, so callers must check the result.
      if (rc == Status.Timeout)
        return null;

      throw new RendezvousException(rc);
    }

    /// <summary>
    /// Sends a certified reply to a request.
    /// </summary>
    /// <param name="reply">Specifies the reply message.</param>
    /// <param name="request">Specifies the request being answered.</param>
    public override void SendReply(Message reply, Message request)
    {
      Status rc = tibrvcmTransport_SendReply(id, reply.nativeMessage, request.nativeMessage);
      System.GC.KeepAlive(this);
      System.GC.KeepAlive(reply);
      System.GC.KeepAlive(request);
      if (rc != Status.OK)
        throw new RendezvousException(rc);
    }

    /// <summary>
    /// Sets the interval after which state of inactive publishers is discarded.
    /// </summary>
    public int PublisherInactivityDiscardInterval
    {
      set
      {
        Status rc = tibrvcmTransport_SetPublisherInactivityDiscardInterval(id, value);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);
      }
    }

    /// <summary>
    /// Destroys this transport.
    /// </summary>
    public override void Destroy()
    {
      // The lock and destroyed flag make Destroy idempotent when the finalizer and user code race.
      lock (this)
      {
        if (!destroyed)
        {
          destroyed = true;
          // A normal GC handle pins this object in memory-reachability terms until native
          // destruction completes, since the completion callback runs on this instance.
          autoReference = GCHandle.Alloc(this, GCHandleType.Normal);
          // The completion delegate is stored in a field so it stays alive for the asynchronous
          // callback.
          tibrvcmTransportOnComplete = new TibrvcmTransportOnComplete(this.TibrvcmTransportOnComplete);
          Status rc = tibrvcmTransport_DestroyEx(id, tibrvcmTransportOnComplete, System.IntPtr.Zero);
          // InvalidArgument means the native handle is already gone, so no callback will come; the
          // handle is freed here to avoid leaking this object.
          if (rc == Status.InvalidArgument)
          {
            autoReference.Free();
            return;
          }
          if (rc != Status.OK)
            throw new RendezvousException(rc);
        }
      }
    }

    /// <summary>
    /// Runs when native destruction completes; clearing id stops the finalizer from destroying
    /// again, and freeing the handle lets this object be collected.
    /// </summary>
    private void TibrvcmTransportOnComplete(uint destroyedTransport, System.IntPtr closure)
    {
      if (destroyedTransport != id)
        throw new RendezvousException(Status.InvalidTransport);

      id = INVALID_TRANSPORT;
      if (autoReference.IsAllocated)
        autoReference.Free();
    }

    internal class CMReviewLedgerInfo
    {
      internal ReviewLedgerDelegate reviewLedgerDelegate;
      internal object closure;
      internal CMTransport cmTransport;
      internal string subject;
      internal Message funnelMessage;

      /// <summary>
      /// Returning the entry reference stops the review, returning Zero continues; the delegate's
      /// true result selects stopping.
      /// </summary>
      internal System.IntPtr TibrvcmReviewCallback(uint id, System.IntPtr subjectReference, System.IntPtr messageReference, System.IntPtr closure)
      {
        System.IntPtr result = System.IntPtr.Zero;
        funnelMessage.nativeMessage = messageReference;
        if (reviewLedgerDelegate(cmTransport, Environment.DecodeString(subjectReference), funnelMessage, this.closure))
          result = messageReference;
        // The native entry pointer is cleared after the delegate returns so the shared wrapper
        // never refers to ledger memory that is no longer valid.
        funnelMessage.nativeMessage = System.IntPtr.Zero;
        return result;
      }
    }
  }
}
