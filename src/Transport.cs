using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Collections;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Abstract Transport Class.
	/// This class allows a user to send both Request-Reply and Publish-Subscribe Messages.
	/// </summary>
	public abstract class Transport
	{
		#region P.Variable Declarations
		/// <summary>
		/// The transports ID.
		/// </summary>
		internal UInt32 id;

		#endregion

		internal Transport (uint id)
		{
			/// <summary>
			/// Creates a new instance of the Transport class. 
			/// </summary>		
			this.id = id;
		}
		#region I.Variable Declarations
		/// <summary>
		/// This member is a collection of the Listeners that this Transport has created. This
		/// HashTable is kept so that Listeners may be removed from Queues .
		/// </summary>
		internal System.Collections.Hashtable Listeners = new System.Collections.Hashtable ();
		internal System.Collections.Hashtable VectorListeners = new System.Collections.Hashtable (); 
		#endregion
		#region I.Constant Decl
		internal const UInt32 INVALID_TRANSPORT = 0;
		// Max inbox size. 
		internal const UInt32 SUBJECT_MAX = 255;
//Constants defined in header file.
		#endregion

		#region Methods 

		/// <summary>
		/// Returns a string that is unique inboxed name for use with this transports.
		/// This call allocates memory for the new inbox, so the user should be sure and reuse
		/// the returned inbox subject instead of calling createInbox every time.   
		/// </summary>
		/// <returns>A new inbox subject for this Transport.</returns>
		public string CreateInbox()
		{
			// The buffer is SUBJECT_MAX (255) bytes and the same limit is passed to the native
			// call, so the inbox name plus its terminator must fit in 255 bytes.
			IntPtr strPtr = Marshal.AllocHGlobal ((int)SUBJECT_MAX);
			// This check runs after the allocation, so throwing here leaves the 255-byte buffer
			// unfreed.
			if ( this is CMQueueTransport )
				throw new RendezvousException(Status.InvalidTransport);
			Status lastStatus;
			// A CMTransport creates its inbox on the id of the transport it wraps rather than on
			// its own id.
			if ( this is CMTransport )
				lastStatus = tibrvTransport_CreateInbox(((CMTransport) this).baseTransport.id, strPtr, SUBJECT_MAX);
			else
				lastStatus = tibrvTransport_CreateInbox(id, strPtr, SUBJECT_MAX);
			// keep this from being GC'd
			GC.KeepAlive(this);	
			// The buffer is decoded before the status is checked, so on failure whatever the
			// buffer holds is read and then discarded.
			String str = Environment.DecodeString(strPtr);
			// The buffer is freed before any exception is thrown, so a failed status does not
			// leave it allocated.
			Marshal.FreeHGlobal(strPtr);

			if (lastStatus != Status.OK) 
				throw new RendezvousException(lastStatus);
			return str;
		}
	
		/// <summary>
		/// Send a message to all subscribers for this message's subject on
		/// this transport.
		/// </summary>
		/// <param name="message">the message to send</param>
		public virtual void Send (Message message)
		{
			// The native call gets only the message handle, and the KeepAlive calls below keep the
			// managed Message from being finalized while that call runs.
			Status lastStatus = tibrvTransport_Send(id, message.nativeMessage);
			// keep this from being GC'd
			GC.KeepAlive(this);	
			GC.KeepAlive(message);	
			if (lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
		}

		/// <summary>
		///Very Large Message support to Send messages in batches.
		/// </summary>
		/// <param name="messages">multiple messages are used to make a very large message</param>
		public virtual void Send (Message[] messages)
		{
			// Null and empty batches are rejected here, so the native batch send always gets at
			// least one handle.
			if (messages == null || messages.Length == 0)
			{
				throw new RendezvousException( Status.InvalidArgument);
			}
			// Handles are copied in array order, so part N of the batch is messages[N]; a null
			// element throws NullReferenceException before anything is sent.
			IntPtr[] handles= new IntPtr[messages.Length];

			for(int count=0; count < handles.Length; count++)
			{
				handles[count] = messages[count].nativeMessage;
			}
		
			Status lastStatus = tibrvTransport_Sendv(id, handles, (uint)handles.Length);
			// keep this from being GC'd
			GC.KeepAlive(this);	
			// Keeping the array alive also keeps every Message it references alive until the
			// native batch send returns.
			GC.KeepAlive(messages);	
			if (lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
		}

		/// <summary>
		/// Publish the request-reply message to all the subscribers and
		/// wait for the reply until the specified timeout expires.
		/// </summary>
		/// <param name="requestMessage">the request message to send</param>
		/// <param name="timeout">time interval (in seconds) to wait for
		/// the reply. The value 0 indicates no wait; the value -1 waits forever.</param>
		/// <returns>the reply message</returns>
		public virtual Message SendRequest (Message requestMessage, double timeout)
		{
			IntPtr replyHandle;
			Status lastStatus = tibrvTransport_SendRequest(id, requestMessage.nativeMessage,out replyHandle, timeout);
			// keep this from being GC'd
			GC.KeepAlive(this);	
			GC.KeepAlive(requestMessage);	
			// The reply handle comes from the native library and is wrapped in a new Message; a
			// Timeout status returns null instead of throwing.
			if (lastStatus == Status.OK) {
				return new Message (replyHandle);
			}
			else if (lastStatus == Status.Timeout)
				return null;
			else
				throw new RendezvousException(lastStatus);			
		}

		/// <summary>
		/// Publish the reply message to all the subscribers for the
		/// inbox subject found in the request message.
		/// </summary>
		/// <param name="reply">the reply message</param>
		/// <param name="request">the request message</param>
		public virtual void SendReply (Message reply, Message request)
		{
			Status lastStatus = tibrvTransport_SendReply(id, reply.nativeMessage, request.nativeMessage);
			// keep this from being GC'd
			GC.KeepAlive(this);	
			GC.KeepAlive(reply);	
			GC.KeepAlive(request);	
			if (lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
		}

		/// <summary>
		/// Send an advise to _RV._ADVISORY subject.
		/// </summary>
		/// <param name="advisoryClass">Argument specifies the advisory class.</param>
		/// <param name="source">Arguments source specifies the source of the condition. 
		/// The recommended convention is for the source parameter be “<daemon>
		/// @<hostname>” for daemon advisory or “<application>:<pid> @<hostname> ” 
		/// for application advisory. </param>
		/// <param name="name">Argument name specifies the name of the condition. </param>
		/// <param name="description">Argument description specifies the description of the condition. </param>
		internal void SendAdvisory (string advisoryClass, string source, string name, string description)
		{
			// The four strings are encoded before the try block, so if a later encode throws, the
			// ones already encoded are not freed.
			IntPtr nativeAdvisoryClass = Environment.EncodeString(advisoryClass);
			IntPtr nativeSource = Environment.EncodeString(source);
			IntPtr nativeName = Environment.EncodeString(name);
			IntPtr nativeDescription = Environment.EncodeString(description);
			Status lastStatus;
			try
			{
				lastStatus = tibrvTransport_SendAdvisory(id,
					nativeAdvisoryClass,
					nativeSource,
					nativeName,
					nativeDescription);
			}
			finally
			{
				// Each string is freed even if the native call throws; FreeCoTaskMem takes a zero
				// pointer, which EncodeString returns for null.
				Marshal.FreeCoTaskMem(nativeAdvisoryClass);
				Marshal.FreeCoTaskMem(nativeSource);
				Marshal.FreeCoTaskMem(nativeName);
				Marshal.FreeCoTaskMem(nativeDescription);
			}
			// keep this from being GC'd
			GC.KeepAlive(this);	
			if (lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
		}
		/// <summary>
		/// Method used by TIBCO.Rendezvous.Listener constructor to attach itself to the transport.
		/// This method should never be called by user code.
		/// </summary>
		/// <param name="l">the listener to attach to this transport</param>
		internal void AddListener(Listener l) 
		{
			if (l == null)
			{
				throw new ArgumentException ("Listener cannot be null");
			}
			// Listeners is used as a set: the value is always null, and adding an existing
			// listener again has no effect.
			lock(Listeners) 
			{
				if (!Listeners.Contains(l)) 
					Listeners.Add(l, null);
			}
		}

		/// <summary>
		/// Method used by TIBCO.Rendezvous.Listener constructor to remove itself from the transport.
		/// This method should never be called by user code.
		/// </summary>
		/// <param name="l">the listener to remove from this transport</param>
		internal void RemoveListener(Listener l) 
		{
			if (l == null)
			{
				throw new ArgumentException ("Listener cannot be null");
			}
			// Exceptions from removal are swallowed, so removing a listener that is absent or
			// already removed is a no-op.
			try
			{
				lock(Listeners) 
				{
					Listeners.Remove(l);
				}
			}
			catch 
			{
			}	
		}

		/// <summary>
		/// Method used by TIBCO.Rendezvous.VectorListener constructor to attach itself to the transport.
		/// This method should never be called by user code.
		/// </summary>
		/// <param name="vl">the vector listener to attach to this transport</param>
		internal void AddVectorListener(VectorListener vl) 
		{
			if (vl == null)
			{
				throw new ArgumentException ("VectorListener cannot be null");
			}
			lock(VectorListeners) 
			{
				if (!VectorListeners.Contains(vl)) 
					VectorListeners.Add(vl, null);
			}
		}

		/// <summary>
		/// Method used by TIBCO.Rendezvous.VectorListener constructor to remove itself from the transport.
		/// This method should never be called by user code.
		/// </summary>
		/// <param name="vl">the vector listener to remove from this transport</param>
		internal void RemoveVectorListener(VectorListener vl) 
		{
			if (vl == null)
			{
				throw new ArgumentException ("VectorListener cannot be null");
			}
			try
			{
				lock(VectorListeners) 
				{
					VectorListeners.Remove(vl);
				}
			}
			catch 
			{
			}	
		}

		/// <summary>
		/// Destroys the transport and removes all listeners. This method releases all
		/// resources allocated to this transport. Some of the more notable resources are
		/// the space allocated for a subject name, TCP Port, etc.  
		/// </summary>
		/// <remarks>
		/// One must ensure that the process will not use this transport
		/// for sending/receiving new messages, after the transport object is
		/// destroyed. Users are advised to ensure that no request/reply is pending on
		/// this transport.
		/// This method should be called such that the end of your process and after the
		/// all messages have been delivered.
		/// Dispathced Events in TIBCO.Rendezvous.Queue after the Transport is destroyed are INVALID.
		/// This method calls Listeners.clear() to stop using all listeners.
		/// </remarks>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">RV exception with a 
		/// description and status code</exception>
		public virtual void Destroy()
		{
			// Destroy can be called repeatedly: the id is reset to INVALID_TRANSPORT (0) even when
			// the native call fails, so later calls do nothing.
			if (id != INVALID_TRANSPORT) {
				// Only Listeners is cleared here, and VectorListeners is left as it is.
				lock(Listeners){
					Listeners.Clear();
				}
				Status lastStatus = tibrvTransport_Destroy(id);
				id = INVALID_TRANSPORT;
				// A native InvalidTransport status is only traced, so destroying a transport the
				// native side already released does not throw.
				if(lastStatus == Status.InvalidTransport) {
					Trace.Message ("Attempted to destroy an invalid transport object.");
				} else if (lastStatus != Status.OK) {
					throw new RendezvousException(lastStatus);
				}
			}
		}

		/// <summary>
		/// This method provides an ability to set and change the size of the
		/// batch dynamically.
		/// </summary>
		/// <param name="byteCount">Upper limit on the byte count of the collected messages</param>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">RV exception with a 
		/// description and status code</exception>
		public virtual void SetBatchSize(uint byteCount)
		{
			// No KeepAlive follows this call, unlike the other native calls in this class.
			Status lastStatus = tibrvTransport_SetBatchSize(id, byteCount);
			if(lastStatus != Status.OK)
				throw new RendezvousException(lastStatus);
		}
		#endregion
		#region Statics
		#endregion

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_CreateInbox (UInt32 transport, IntPtr inbox, UInt32 subjectLimit);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_Send (UInt32 transport, IntPtr messageHandle);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_Sendv (UInt32 transport, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] messageHandles, UInt32 messageHandleCount);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_SendRequest(UInt32 transport, IntPtr messageHandle, out IntPtr replyHandle, Double timeout);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_SendReply(UInt32 transport, IntPtr replyMessageHandle, IntPtr requestMessageHandle);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_SendAdvisory(UInt32 transport, IntPtr advisoryClass, IntPtr source, IntPtr name, IntPtr description);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_Destroy (UInt32 tibrvTransport);

		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvTransport_SetBatchSize (UInt32 transport, UInt32 byteCount);
	}
}
