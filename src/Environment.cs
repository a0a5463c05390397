using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// The class that represents Environment for the Rednezvous Transport.
	/// This is an optional initalization step that can set TIBCO.Rendezvous parameters,
	/// and open the native library.  In addition, there are utility methods for encoding
	/// Strings between managed and native code. 
	/// </summary>
	public sealed class Environment
	{
		/// <summary>
		/// Native Force. <c>const char * tibrv_Version(void);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern IntPtr tibrv_Version();

		/// <summary>
		/// Native Force. <c>tibrvBool tibrv_IsIPM(void);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern bool tibrv_IsIPM();

		/// <summary>
		/// Native Force. Sets the parameters of the native library.
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		static internal extern Status tibrv_SetRVParameters(uint argc, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] argv);

		/// <summary>
		/// Native Force. <c>TibrvStatus tibrv_Open(void);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal extern static Status tibrv_Open();

		/// <summary>
		/// Native Force. <c>TibrvStatus tibrv_OpenEx(const char* pathname);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrv_OpenEx( IntPtr pathname);

		/// <summary>
		/// Native Force. <c>TibrvStatus tibrv_Close(void);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrv_Close();


		/// <summary>
		/// Private default constructor to avoid instantiation of this static class.
		/// </summary>
		private Environment() 
		{}

		#region Properties

		/// <summary>Get the version of the native library as supplied in the native tibrv() method.</summary>
		/// <remarks>this will not return a value until Environment.open() is called.</remarks>
		public static String Version 
		{
			get 
			{
				IntPtr ptr = tibrv_Version(); 
				// The string length comes from lstrlenA, which ties this property to Windows.
				return DecodeString( ptr, OsHelper.StringLen(ptr), stringEncoding);
			}
		}

		/// <summary>Gets the default queue from the native lib</summary>
		public static Queue DefaultQueue	
		{
			get 
			{ 
				return Queue.Default;
			}
		}
		/// <summary>
		/// Gets IntraProcessTransport.
		/// Provides Intra-Process Communication. This method returns a local transport that
		/// facilitates communication of messages within a single process. The transport is
		/// very useful for debugging purposes.
		/// </summary>
		public static IntraProcessTransport IntraProcessTransport 
		{
			get 
			{ 
				return TIBCO.Rendezvous.IntraProcessTransport.UniqueInstance;
			}
		}

		/// <summary>
		/// Every string coming from the TIBCO.Rendezvous native method or the user in the
		/// TIBCO.Rendezvous .NET framework is by default encoded using the default <c>Encoding</c>. 
		/// This static property is for global configuration reasons.  This means that all Strings into
		/// and out of TIBCO.Rendezvous will be translated using this encoding. 
		/// <para></para>
		/// To avoid encoding translation, Byte array can be used; setting the <c>Encoding</c> to <c>Null</c> restores the default <c>Encoding</c>.
		/// </summary>		
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">Invalid Encoding passed in - resets to Default Encoding</exception>
		public static Encoding StringEncoding 
		{
			get 
			{
				return stringEncoding;
			}
			set
			{
				// A plain assignment of an Encoding never throws NotSupportedException, so this
				// catch does not run; a null value selects the default encoding.
				try
				{
					stringEncoding = value ?? Encoding.Default;
				}
				catch(NotSupportedException)
				{
					stringEncoding = Encoding.Default;
					throw new RendezvousException(Status.InvalidName);
				}
			}
		}
		#endregion

		/// <summary>
		/// Returns the result of the native IPM check.
		/// </summary>
		/// <returns>the value reported by the native library</returns>
		public static bool IsIPM()
		{
			return tibrv_IsIPM();
		}

		/// <summary>
		/// Set TIBCO.Rendezvous parameters. The application may set an alternative configuration
		/// file or service parameters by invoking this function prior to opening TIBCO.Rendezvous.
		/// The parameters must be provided as a string array.  You can not change a parameter
		/// after open() has been called.
		/// </summary>
		/// <returns> OK if successful in setting parameters, MessageError indicating error in parameter
		/// syntax, InvalidArgument when passing in null values.</returns>
		/// <param name="parameters">list of parameters to override default parameters</param>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">RV exception with a 
		/// description and status code</exception>
		public static Status SetRVParameters(String[] parameters)
		{
			// A null or empty array calls the native side with count 0 and a null pointer, which
			// resets the parameters to their defaults.
			Status returnStatus = Status.OK;
			// Test if the parameter array is empty or has nothing in it
			if (parameters == null || parameters.Length == 0)
			{
				// Setting 0 with a null pointer will make the RV _clear_ its current 
				// parameters, which resets all to defaults.
				returnStatus = tibrv_SetRVParameters(0, null);
				if (returnStatus != Status.OK)
					throw new RendezvousException(returnStatus);
				
				return returnStatus;
			}
			else
			{
				// Allocate and set up the parameters command
				IntPtr[] nativeArray = new IntPtr[parameters.Length];
				// If an encode throws here, the strings already encoded leak, because the try
				// block starts after this loop.
				for(int count=0;count<nativeArray.Length;count++)
				{
					nativeArray[count]= EncodeString(parameters[count]);
				}
				try
				{
					returnStatus = tibrv_SetRVParameters((uint)parameters.Length, nativeArray);
					if (returnStatus != Status.OK)
						throw new RendezvousException(returnStatus);
				}
				finally
				{
					// Each native copy is freed even when the call fails; null entries are zero
					// pointers, and freeing those is a no-op.
					for(int index=0;index<nativeArray.Length;index++)
					{
						Marshal.FreeCoTaskMem(nativeArray[index]);
					}
				}
			}
			return returnStatus;
		}

		/// <summary>
		/// Method to Open TIBCO.Rendezvous. There must be a call before doing
		/// any rendezvous operations. Application relies on rendezvous daemon to gain
		/// access to the network resources.
		/// </summary>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">
		/// if failed to open TIBCO.Rendezvous
		/// </exception>
		public static void Open() 
		{
			Status lastStatus = tibrv_Open();
			if (lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
		}

		/// <summary>
		/// Opens TIBCO.Rendezvous before doing any rendezvous operations.
		/// The Pathname must be fully qualified and of up to 1023 bytes including
		/// the terminating null. This path will override the default path names for
		/// configuration file like tibrv.cfg
		/// </summary>
		/// <param name="pathname">parameters </param>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">
		/// RendezvousException if failed to open TIBCO.Rendezvous
		/// </exception>
		public static void Open (String pathname)
		{
			// A null pathname is passed on as a zero pointer.
			IntPtr nativePathname = EncodeString(pathname);
			Status lastStatus = Status.OK;
			try
			{
				lastStatus = tibrv_OpenEx (nativePathname);
				if (lastStatus != Status.OK)
					throw new RendezvousException(lastStatus);
			}
			finally
			{
				Marshal.FreeCoTaskMem(nativePathname);
			}
		}

		/// <summary>
		/// The final call to make in your applications.
		/// <para>tibrv_Close should not be invoked until all of your 
		/// applications resources except the default queue have been destroyed.
		/// Close destroys the default queue, and deallocates all of the underlying
		/// resources singly linked. Thus, the following suggestions:</para>
		/// <list type="bullet">
		/// <item>If you create any TIBCO.Rendezvous.Transport you must either destroy them 
		/// beforehand, or just rely on Close to reap them.</item>
		/// <item>If you need to access the default TIBCO.Rendezvous.Queue (through 
		/// TIBCO.Rendezvous.Environment.DefaultQueue)</item>
		/// <item>Call <c>TIBCO.Rendezvous.Environment.DefaultQueue</c> so that you have a local
		/// reference in order to call its destroy() method
		/// Call <c>TIBCO.Rendezvous.Environment.Close()</c>, as this will destroy the 
		/// default queue.</item>
		/// <item>OK Make sure that no callbacks are subscribed to the default 
		/// <c>Queue</c></item>
		/// <item>If you need to dispatch any events along the path to your calling
		/// Close() in your code, use either your own object <c>Queue</c>,
		/// which you may later destroy, or use COptional remove all
		/// Callbacks from the default queue and process any events manually.</item>
		/// </list>
		/// </summary>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">RV exception with a 
		/// description and status code</exception>
		public static void Close() 
		{
			Status lastStatus = tibrv_Close();
			if (lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
			
		}
		#region Utils
		static internal Encoding stringEncoding = Encoding.Default;

		/// <summary>
		/// Encode Strings into their native null-terminated representation.
		/// </summary>
		/// <param name="stringString">input string</param>
		/// <param name="encoding">the encoding to use</param>
		/// <returns>pointer to the native memory holding the string</returns>
		static internal IntPtr EncodeString(String stringString,Encoding encoding)
		{
			if (stringString == null) 
				return IntPtr.Zero;
			byte[] buffer = encoding.GetBytes(stringString);
			// One extra byte holds the null terminator, so "abc" in a single-byte encoding takes 4
			// bytes. The caller frees the memory with FreeCoTaskMem.
			IntPtr nativeMemory =  Marshal.AllocCoTaskMem(buffer.Length + 1);
			Marshal.Copy(buffer, 0, nativeMemory, buffer.Length );
			Marshal.WriteByte( nativeMemory, buffer.Length, 0 );
			return nativeMemory;
		}
		static internal IntPtr EncodeString(String stringString)
		{
			return EncodeString(stringString,stringEncoding); 
		}

		/// <summary>
		/// Decodes a native string into the proper managed object.
		/// </summary>
		/// <param name="stringIntPtr">the native string</param>
		/// <returns>the managed <c>String</c> of the supplied native string.</returns>
		static internal string DecodeString(IntPtr stringIntPtr)
		{
			// The length is found with lstrlenA, which counts single bytes up to the first zero,
			// so an encoding that puts zero bytes inside strings gets cut short.
			return DecodeString(stringIntPtr, OsHelper.StringLen(stringIntPtr), stringEncoding);
		}
		/// <summary>
		/// Decodes a native string into the proper managed object.
		/// </summary>
		/// <param name="stringIntPtr">the native string</param>
		/// <param name="size">the read length into the underlying byte array</param> 
		/// <returns>the managed <c>String</c> of the supplied native string.</returns>
		static internal string DecodeString(IntPtr stringIntPtr, uint size)
		{
			return DecodeString(stringIntPtr, size, stringEncoding);
		}			

		static private string DecodeString(IntPtr stringIntPtr, uint size,Encoding encoding)
		{
			// A zero pointer returns null and not an empty string.
			if (stringIntPtr == System.IntPtr.Zero) 
				return null;
			byte[] byteBuffer = new byte[size];
			// The byte count is passed through as given; it is not checked against the actual
			// native length.
			Marshal.Copy(stringIntPtr, byteBuffer, 0, (int)size );
			return encoding.GetString (byteBuffer);
		}
		#endregion
	}
}
