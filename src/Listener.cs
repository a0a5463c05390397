using System;
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// A listener for messages on a subject: each message that arrives on the transport for the
	/// subject is handed to the handler when its queue is dispatched.
	/// </summary>
	public class Listener
	{
		/// <summary>
		/// The handler is required; a null handler throws InvalidArgument before the listener is
		/// registered with the transport.
		/// </summary>
		public Listener( Queue queue, MessageReceivedEventHandler messageReceivedEventHandler, Transport transport, string subject, Object closure ) {
			Trace.Message("A listener is being constructed:" + this);
			id = INVALID_LISTENER;
			this.closure = closure;
			this.queue = queue;
			this.transport = transport;
			this.subject = subject;
			if(messageReceivedEventHandler != null)
			{
				MessageReceived += messageReceivedEventHandler;
				tibrvEventCallbackDelegate = new TibrvEventCallbackDelegate( TibrvEventCallback );
			}
			else
			{
				throw new RendezvousException(Status.InvalidArgument);
			}
			// add self to transport
			transport.AddListener(this);
			// set up self
			uint eventp;
			IntPtr nativeSubject = Environment.EncodeString(subject);
			listenerHandle = GCHandle.Alloc(this);
			Status lastStatus = tibrvEvent_CreateListener( out eventp,
				queue.id, tibrvEventCallbackDelegate,
				transport.id, nativeSubject,
				(IntPtr)listenerHandle);

			// keep this from being GC'd
			GC.KeepAlive(queue);	
			GC.KeepAlive(transport);	
			Marshal.FreeCoTaskMem(nativeSubject);
			if(lastStatus != Status.OK)
			{
				// No destroy will come for a listener that failed to build, so its handle and
				// registration are released here.
				listenerHandle.Free();
				transport.RemoveListener(this);
				throw new RendezvousException(lastStatus);
			}
			id = eventp;
		}

		void TibrvEventCallback(uint eventp, IntPtr msgHandle, IntPtr closure)
		{
			// On a certified transport a labeled message is wrapped as CMMessage, as CMTransport.SendRequest does.
			Message message = transport is CMTransport && CMMessage.isMessageLabeled(msgHandle)
				? new CMMessage(msgHandle) : new Message(msgHandle);
			message.setSource(this);
			// The message belongs to the dispatch until it is detached.
			message.Detach();
			MessageReceived(this, new MessageReceivedEventArgs(message, this.closure));
		}

		/// <summary>
		/// The destructor destroys the listener to release the resources held by it.
		/// </summary>
		~Listener()
		{
			if(id != INVALID_LISTENER) 
			{
				try
				{
					Destroy();
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Destroy the listener and stop event delivery from this listener. This listener cannot be 
		/// used after it is destroyed.
		/// </summary>
		public virtual void Destroy()
		{
			lock(this)
			{
				if (!destroyed) 
				{
					destroyed = true;
					transport.RemoveListener(this);
					autoReference = GCHandle.Alloc(this, GCHandleType.Normal);
					tibrvEventOnCompleteDelegate = new TibrvEventOnCompleteDelegate(TibrvEventOnComplete);
					Status lastStatus;
					switch( lastStatus = tibrvEvent_DestroyEx(id, tibrvEventOnCompleteDelegate) ) 
					{
						case Status.OK:
							break;
						// The native event is already gone, so no completion callback will come
						// and the cleanup it would do has to be done here.
						case Status.InvalidEvent:
							Trace.Message("Listener KeepAlive returned InvalidEvent - cleaning up listener" + this);
							autoReference.Free();
							listenerHandle.Free();
							break;
						default:
							throw new RendezvousException(lastStatus);
					}
				}
			} // lock	
		}

		private void TibrvEventOnComplete(System.UInt32 eventp, IntPtr closure) {
			if (eventp != id) {
				throw new RendezvousException(Status.InvalidEvent);
			}
			id = INVALID_LISTENER;
			Trace.Message ("OnComplete called");
			if (autoReference.IsAllocated){
				autoReference.Free();
				listenerHandle.Free();
			}
		}

		/// <summary>
		/// This method retrieves the user supplied closure that was supplied during
		/// constructor.
		/// </summary>
		/// <returns>the user supplied closure, or null</returns>
		public object GetClosure()
		{
			return closure;
		}
		#region I.Variable Decl
		internal GCHandle listenerHandle;
		internal uint id; 
		/// <summary>The transport, which is used by the listener.</summary>
		internal Transport  transport;
		/// <summary>The queue, which is used by the listener.</summary> 
		internal Queue queue; 
		/// <summary>The subject that the listener is subscribed for.</summary> 
		internal String subject;
		/// <summary>The user supplied closure.</summary>
		internal Object closure;
		/// <summary>This member is a flag for destorying a listener.</summary>
		internal bool destroyed = false;
		/// <summary>
		/// Used to store a reference to an object during OnComplete delegation.
		/// </summary>
		internal GCHandle autoReference;
		#endregion
		#region I.Variable Decl Delegate Objects
		/// <summary>Delegate object to handle a received message.</summary>
		internal TibrvEventCallbackDelegate tibrvEventCallbackDelegate;
		#endregion

		/// <summary>Defines the message received event.</summary>
		internal event MessageReceivedEventHandler MessageReceived;
		#region I.OnComplete Delegates
		internal TibrvEventOnCompleteDelegate tibrvEventOnCompleteDelegate;
		#endregion

		#region I.Constant Decl

		/// <summary>Invalid listener constant.</summary>	
		internal const uint INVALID_LISTENER = 0; 

		#endregion
		/// <summary>
		/// Native Force. <c>tibrvStatus tibrvEvent_CreateListener(tibrvEvent* eventp, tibrvQueue queue, tibrvEventCallback callback, tibrvTransport transport, const char* subject, const void* closure);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvEvent_CreateListener (out UInt32 eventp, UInt32 queue, TibrvEventCallbackDelegate callback, UInt32 transport, IntPtr subject, IntPtr closure);

		/// <summary>
		/// Native Force. <c>tibrvStatus tibrvEvent_DestroyEx(tibrvEvent eventp, tibrvEventOnComplete onComplete);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvEvent_DestroyEx(UInt32 id, TibrvEventOnCompleteDelegate tibrvEventOnComplete);
	}
}
