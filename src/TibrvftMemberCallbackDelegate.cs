/*
 * Declares the managed shape that unmanaged code calls back through, passing a member ID, a
 * group-name pointer, an action byte and a closure pointer.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Cdecl has to match the native caller's convention, or the stack is left unbalanced.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal delegate void TibrvftMemberCallbackDelegate(
            uint   nativeFTGroupMemberID,
            global::System.IntPtr groupName,
            byte   actionToken,
            global::System.IntPtr closure
	    );
}
