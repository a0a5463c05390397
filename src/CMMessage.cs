// description:  This is the module for labeled certified messages.

namespace TIBCO.Rendezvous
{
  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  /// <summary>
  /// Wraps a message that carries a certified-delivery label. Sender and SequenceNumber query the
  /// native handle on every read rather than caching the values.
  /// </summary>
  public class CMMessage : Message
  {
#region native method imports
    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvMsg_GetCMSender(System.IntPtr message, out System.IntPtr sender);

    [DllImport("tibrvcm", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    internal static extern Status tibrvMsg_GetCMSequence(System.IntPtr message, out ulong sequenceNumber);
#endregion // native method imports

    internal CMMessage(System.IntPtr nativeMessage)
      : base(nativeMessage)
    {}

    /// <summary>
    /// Treats any status other than OK from the sender lookup as "not labeled". The returned
    /// pointer is thrown away, so this only tests whether a label is present.
    /// </summary>
    internal static bool isMessageLabeled(System.IntPtr nativeMessage)
    {
      System.IntPtr sender;
      return tibrvMsg_GetCMSender(nativeMessage, out sender) == Status.OK;
    }

    public string Sender
    {
      get
      {
        System.IntPtr pSender;
        Status rc = tibrvMsg_GetCMSender(nativeMessage, out pSender);
        // Keeps this wrapper reachable until the native call has returned, so it cannot be
        // collected while its handle is still in use.
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        // The pointer is decoded only after an OK status; any other status has already thrown with
        // that code.
        return Environment.DecodeString(pSender);
      }
    }

    public ulong SequenceNumber
    {
      get
      {
        ulong sequenceNumber;
        Status rc = tibrvMsg_GetCMSequence(nativeMessage, out sequenceNumber);
        System.GC.KeepAlive(this);
        if (rc != Status.OK)
          throw new RendezvousException(rc);

        return sequenceNumber;
      }
    }
  }
}
