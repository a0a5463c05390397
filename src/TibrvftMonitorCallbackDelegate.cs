/*
 * Declares the callback signature for monitor notifications: a monitor ID, a group-name pointer,
 * the active member count and a closure pointer.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Cdecl has to match the unmanaged caller.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal delegate void TibrvftMonitorCallbackDelegate(
            uint   monitor,
            global::System.IntPtr groupName,
            uint   numActiveMembers,
            global::System.IntPtr closure
	    );
}
