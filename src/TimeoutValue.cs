using System;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// This class is used to label timeout values.
	/// </summary>
	public sealed class TimeoutValue
	{
		/// <summary>Type safe enumeration for no wait timeout.</summary>
		public const Double NoWait = 0.0;
		/// <summary>Type safe enumeration for wait forever timeout.</summary>
		public const Double WaitForever = -1.0;	
	}
}
