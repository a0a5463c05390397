using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Very Large message support.
	/// 
	/// A listener for very large messages, which are delivered in multiple parts to reduce the 
	/// memory consumption on the client, can be created using this class.
	/// </summary>
	public class VectorListener
	{
		/// <summary>
		/// The handler is required; a null handler throws InvalidArgument before the listener is
		/// registered with the transport.
		/// </summary>
		public VectorListener( Queue queue, MessagesReceivedEventHandler messagesReceivedEventHandler, Transport transport, string subject, Object closure ) {
			Trace.Message("A listener is being constructed:" + this);
			id = INVALID_LISTENER;
			this.closure = closure;
			this.queue = queue;
			this.transport = transport;
			this.subject = subject;
			if(messagesReceivedEventHandler != null)
			{
				MessagesReceived += messagesReceivedEventHandler;
				// Callback delegates are shared by handler, so two listeners with the same handler
				// use one native callback, bound to the first listener created.
				tibrvEventsCallbackDelegate = EventCallbackObjectsManager.getCCallback( messagesReceivedEventHandler, this );
			}
			else
			{
				throw new RendezvousException(Status.InvalidArgument);
			}
			// add self to transport
			transport.AddVectorListener(this);
			// set up self
			uint eventp;
			IntPtr nativeSubject = Environment.EncodeString(subject);
			// The GCHandle is the closure the native side returns with each message; it stays
			// allocated until destroy completes or creation fails, which pins this listener as
			// reachable.
			listenerHandle = GCHandle.Alloc(this);
			Status lastStatus = tibrvEvent_CreateVectorListener( out eventp,
				queue.id, tibrvEventsCallbackDelegate,
				transport.id, nativeSubject,
				(IntPtr)listenerHandle);

			// keep this from being GC'd
			GC.KeepAlive(queue);	
			GC.KeepAlive(transport);	
			// The subject is freed after the native call has returned, so the native side must
			// have copied it by then.
			Marshal.FreeCoTaskMem(nativeSubject);
			if(lastStatus != Status.OK)
			{
				// A listener that failed to build releases its handle, its registration and its
				// share of the callback, since no destroy will come for it.
				listenerHandle.Free();
				transport.RemoveVectorListener(this);
				EventCallbackObjectsManager.removeRecord( MessagesReceived );
				throw new RendezvousException(lastStatus);
			}
			// The id is stored only on success, so a listener that failed to build keeps
			// INVALID_LISTENER and its finalizer does nothing.
			id = eventp;
		}

		/// <summary>
		/// The native side passes the message handles with a count of nrMessages, which is also the
		/// array length, as set by SizeParamIndex.
		/// </summary>
		void TibrvEventsCallback(IntPtr[] msgsHandle,uint nrMessages)
		{
			IntPtr closureIntPtr;
			GCHandle gcHandle;
			VectorListener listener;
			Message[] msgs = new Message[nrMessages];
			for(int i=0; i<nrMessages;i++)
			{
				msgs[i] = new Message(msgsHandle[i]);
				// The source of each message is taken from its own closure, so it is the listener
				// that actually created the subscription.
				if(MessageToolbox.tibrvMsg_GetClosure(msgsHandle[i], out closureIntPtr) == Status.OK)
				{
					gcHandle =  (GCHandle)closureIntPtr;
					listener = (VectorListener)gcHandle.Target;
					msgs[i].setSource(listener);
				}
			}
			FireMessagesReceived(msgs);
		}

		internal void FireMessagesReceived(Message[] msgs)
		{
			for (int i = 0; i < msgs.Length; ++i)
			{
				// The messages are detached before the handler runs.
				msgs[i].Detach();
			}
			MessagesReceived(new MessagesReceivedEventArgs(msgs) );
		}

		/// <summary>
		/// 
		/// The destructor destroys the listener to release the resources held by it.
		/// The user may not always explicitly destroy the listener. Thus, the destructor
		/// can serve as a safety pad for destroying the resources held by the listener.
		/// 
		/// </summary>
		~VectorListener()
		{
			// Exceptions are swallowed so that a failed destroy cannot escape the finalizer
			// thread.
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
		/// used after it is destroyed. This method releases all resources held by the listener.
		/// User may choose to use this method or let destructor (finalizer) handle
		/// resource clean-up.
		/// </summary>
		public virtual void Destroy()
		{
			// The destroyed flag under the lock makes Destroy run at most once, even when the user
			// and the finalizer both call it.
			lock(this)
			{
				if (!destroyed) 
				{
					destroyed = true;
					transport.RemoveVectorListener(this);
					// This handle keeps the listener alive until the native completion callback
					// runs; the callback frees it.
					autoReference = GCHandle.Alloc(this, GCHandleType.Normal);
					// The completion delegate is kept in a field so that it is not collected while
					// the native side still holds it.
					tibrvEventOnCompleteDelegate = new TibrvVectorEventOnCompleteDelegate(TibrvEventOnComplete);
					Status lastStatus;
					switch( lastStatus = DestroyNative() ) 
					{
						case Status.OK:
							break;
						// The native event is already gone, so no completion callback will come
						// and the cleanup it would do has to be done here.
						case Status.InvalidEvent:
							// already destroyed natively, so clean up on managed side
							Trace.Message("Listener KeepAlive returned InvalidEvent - cleaning up listener" + this);
							autoReference.Free();
							EventCallbackObjectsManager.removeRecord( MessagesReceived );
							listenerHandle.Free();
							break;
						default:
							// No completion callback will come, so the pin is released and a later
							// Destroy may try again.
							autoReference.Free();
							destroyed = false;
							// TIBCO.RendezvousExceptions contain sufficient information
							// to use its constructor						 
							throw new RendezvousException(lastStatus);
					}
				}
			} // lock	
		}
		/// <summary>
		/// This class is added in order to handle a messages received event.
		/// </summary>
		internal class HashMapEntry
		{
			public TibrvVectorEventCallbackDelegate tibrvEventsCallbackDelegate;
			public MessagesReceivedEventHandler messagesReceived;
			public int counter;
		}

		/// <summary>
		/// This class holds a hash of messages received events that were registered so far.
		/// It holds the necessary counter to make sure functionalities such as listener removal 
		/// still work properly.
		/// </summary>
		internal class EventCallbackObjectsManager
		{
			/// <summary>
			/// Maps each handler to its shared native callback and a reference count, and the entry
			/// is removed when the count falls to 0.
			/// </summary>
			private static Hashtable hashTable = new Hashtable();
			public static TibrvVectorEventCallbackDelegate getCCallback( MessagesReceivedEventHandler key, VectorListener listener )
			{
				lock(hashTable)
				{
					// A repeated handler reuses the existing delegate and increments the count,
					// for example a second listener takes it from 1 to 2.
					if(hashTable.ContainsKey(key))
					{
						HashMapEntry hashMapEntry = (HashMapEntry)hashTable[key];
						hashMapEntry.counter ++;
						return hashMapEntry.tibrvEventsCallbackDelegate;
					}
					HashMapEntry newObj = new HashMapEntry();
					newObj.messagesReceived = key;
					newObj.tibrvEventsCallbackDelegate = new TibrvVectorEventCallbackDelegate( listener.TibrvEventsCallback );
					newObj.counter = 1;
					hashTable.Add(key, newObj );
					return newObj.tibrvEventsCallbackDelegate;
				}
			}
			public static void removeRecord( MessagesReceivedEventHandler key )
			{
				lock(hashTable)
				{
					if(hashTable.ContainsKey(key))
					{
						HashMapEntry hashMapEntry = (HashMapEntry)hashTable[key];
						hashMapEntry.counter --;
						if(hashMapEntry.counter == 0)
							hashTable.Remove(key);
					}
				}
			}
		}
		/// <summary>
		/// Destroy the native representation.  Overridden by subclassers who might need
		/// a different native method.
		/// </summary>
		internal virtual Status DestroyNative() 
		{
			return (tibrvEvent_DestroyEx(id,tibrvEventOnCompleteDelegate));
		}

		/// <summary>
		/// Callback which will execute once tibrvEvent_DestroyEx has finished.  The user
		/// must ensure that no further use of this object is performed from inside their
		/// delegate.  Data is available to determine if the tibrvEvent_DestroyEx succeeded, but
		/// there is no way to take further action in the Listener Destroy() call.
		/// </summary>
		/// <param name="eventp">id of this listener</param>
		/// <param name="closure">this is currently unused in the .NET interface and will be null.</param>
		/// <exception cref="TIBCO.Rendezvous.RendezvousException">
		/// If eventp does not match this listener's id, RendezvousException with a status InvalidEvent is thrown
		/// </exception>
		private void TibrvEventOnComplete(System.UInt32 eventp, IntPtr closure) {
			// Runs on a native thread; throwing here when the id does not match leaves every
			// handle allocated.
			if (eventp != id) {
				throw new RendezvousException(Status.InvalidEvent);
			}
			// mark a flag in preparation for field clean up.
			id = INVALID_LISTENER;
			Trace.Message ("OnComplete called");
			// The handles are freed only if Destroy allocated autoReference; the InvalidEvent path
			// has already freed them.
			if (autoReference.IsAllocated){
				autoReference.Free();
				EventCallbackObjectsManager.removeRecord( MessagesReceived );
				listenerHandle.Free();
			} else {
				Trace.Message("Listener destroy.");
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
		//corresponds to vectorEventp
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
		/// <summary>Delegate object to handle messages received.</summary>
		internal TibrvVectorEventCallbackDelegate tibrvEventsCallbackDelegate;
		#endregion

		/// <summary>Defines the message received event.</summary>
		internal event MessagesReceivedEventHandler MessagesReceived;
		#region I.OnComplete Delegates
		internal TibrvVectorEventOnCompleteDelegate tibrvEventOnCompleteDelegate;
		#endregion


		#region I.Constant Decl

		/// <summary>Invalid listener constant.</summary>	
		internal const uint INVALID_LISTENER = 0; 

		#endregion
		/// <summary>
		/// Native Force. <c>TibrvStatus tibrvEvent_CreateVectorListener(tibrvEvent* eventp,tibrvQueue queue,tibrvVectorEvent_Callback callback,tibrvTransport transport,const char* subject,const void* closure);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvEvent_CreateVectorListener (out UInt32 eventp, UInt32 queue, TibrvVectorEventCallbackDelegate callback,UInt32 transport, IntPtr subject, IntPtr closure);

		/// <summary>
		/// Native Force. <c>tibrvStatus tibrvEvent_DestroyEx(tibrvEvent eventp, tibrvVectorEvent_OnComplete onComplete);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvEvent_DestroyEx(UInt32 id, TibrvVectorEventOnCompleteDelegate tibrvEventOnComplete);

		/// <summary>
		/// Native Force. <c>TibrvStatus tibrvMsg_GetClosure(tibrvMsg msg, const void** closure);</c>
		/// </summary>
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern Status tibrvMsg_GetClosure(IntPtr nativeMessage, out IntPtr closure);


	}
}
