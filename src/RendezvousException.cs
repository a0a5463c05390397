using System.Runtime.InteropServices;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Exception raised when a native call returns a failure status.
	/// </summary>
	public class RendezvousException:System.ApplicationException
	{
    	internal Status status;
        /// <summary>
        /// <c>Message</c> is the detailed description of the exception.
        /// </summary>
    	public override string Message
    	{
      	get
      	{
        	    // The text is looked up again from the status on every read, not cached.
        	    return(GetStatusText(this.status));
      	}
    	}
        /// <summary>
        /// <c>Status</c> is the TIBCO Rendezvous Status value associated with this exception.
        /// </summary>
    	public Status Status
    	{
      	get
      	{
        	    return(this.status);
      	}
    	}
        /// <summary>
        /// <c>StatusText</c> is the detailed description of the Message exception.
        /// </summary>
    	public string StatusText
    	{
      	get
      	{
        	    return(GetStatusText(this.status));
      	}
    	}

        /// <summary>
        /// The base message is computed from the same status, so Message and the base message
        /// agree.
        /// </summary>
        internal RendezvousException(Status status):base(GetStatusText(status))
        {
            this.status = status;
        }
    	[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern System.IntPtr tibrvStatus_GetText(Status status);
        /// <summary>
        /// Gets string describing one of the TIBCO Rendezvous C/C++ associated
        /// enum value.
        /// </summary>
        /// <param name="status">C# RendezvousException Status</param>
        /// <returns>Status Text</returns>
    	public static string GetStatusText(Status status)
    	{
    	    System.IntPtr str;
        	// The returned text pointer is decoded with an explicit length and is not freed here.
        	str = tibrvStatus_GetText(status);
        	return(Environment.DecodeString(str,OsHelper.StringLen(str)));
    	}
	}
}
