/*
 * Declares a callback signature that receives the destroyed monitor's ID together with the closure
 * pointer.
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
    internal delegate void TibrvftMonitorOnCompleteDelegate(
            uint   destroyedMonitor,
            global::System.IntPtr closure
            );
}
