using System;
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Abusing the native OS has been necessary from time to time
	/// to avoid making large amounts of duplicate calls inside the
	/// code, and can be found on various platforms.
	/// </summary>
	public sealed class OsHelper
	{
		/// <summary>
		/// wraps the _lstrlenA_ native c method.
		/// </summary>
		/// <param name="ptr">IntPtr to the memory</param>
		/// <returns>returns the length of the string with _lstrlenA_</returns>
		[DllImport("KERNEL32.dll", CharSet = CharSet.Auto)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern int lstrlenA(System.IntPtr ptr);

		/// <summary>
		/// Converts the int result of lstrlenA to uint; lstrlenA returns 0 for a zero pointer.
		/// </summary>
		internal static uint StringLen(IntPtr p)
		{
			return (uint) lstrlenA(p);
		}
	}
}
