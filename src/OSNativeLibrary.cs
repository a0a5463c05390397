using System;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// This class holds the file names of the native libraries required for this
	/// Rendezvous library to work.
	/// </summary>
	internal sealed class OSNativeLibrary
	{
		/// <summary>
		/// These names must match the native library names used in the DllImport attributes, such
		/// as "tibrv".
		/// </summary>
		public const String Filename        = "tibrv";
		public const String CMFilename      = "tibrvcm";
		public const String FTFilename      = "tibrvft";
		public const String CMQueueFilename = "tibrvcmq";
		public const String SDFilename      = "tibrvsd"; 
	}
}
