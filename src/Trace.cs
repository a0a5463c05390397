using System;
using System.Diagnostics;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Writes debug trace messages to the standard error stream.
	/// </summary>
	internal sealed class Trace
	{
		/// <summary>
		/// Calls to this method are removed at compile time unless DEBUG is defined, so any
		/// argument expressions are not evaluated in release builds.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Message(String traceMessage)
		{
			Console.Error.WriteLine("[DEBUG] - " + traceMessage);
		}
	}
}
