using System;
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
	#region DLL Declarations
	/// <summary>
	/// Native callback for a single event message.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate void TibrvEventCallbackDelegate(UInt32 eventp, IntPtr msgp, IntPtr closure );
	/// <summary>
	/// Native callback when an event has been destroyed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate void TibrvEventOnCompleteDelegate(UInt32 destroyedEvent, IntPtr closure);
	/// <summary>
	/// Native callback when a queue has been destroyed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate void TibrvQueueOnCompleteDelegate(UInt32 queue, IntPtr closure);
	/// <summary>
	/// Native callback delivering the parts of a very large message.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate void TibrvVectorEventCallbackDelegate([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] msgsp, UInt32 nrMessages);
	/// <summary>
	/// Native callback when a vector event has been destroyed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate void TibrvVectorEventOnCompleteDelegate(UInt32 destroyedEvent, IntPtr closure);
	/// <summary>
	/// Native callback used while reviewing a certified messaging ledger.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate IntPtr TibrvcmReviewCallbackDelegate(UInt32 cmTransportID, IntPtr subject, IntPtr messageReference, IntPtr closure);
	/// <summary>
	/// Native callback when a certified messaging transport has been destroyed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal delegate void TibrvcmTransportOnComplete(UInt32 destroyedTransport, IntPtr closure);
	#endregion
}
