/*
 * Declares a callback signature that unmanaged code invokes with a native member ID and the
 * caller's closure pointer.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Marshaled as a cdecl function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal delegate void TibrvftMemberOnCompleteDelegate(
    		uint   nativeFTGroupMemberID,
            global::System.IntPtr closure
            );
}
