using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;
using System.Runtime.InteropServices;

[assembly: CLSCompliant(true)] 
namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Contains data to be sent or data received via OnMsg.
    /// </summary>
    /// <remarks>Memory management issues:
    /// The <see cref="TIBCO.Rendezvous.Message">Message</see> class is a wrapper around the native
    /// Rendezvous message object.  The native object 
    /// consumes memory.  For this reason, <b>it is always best to explicitly
    /// destroy <see cref="TIBCO.Rendezvous.Message">Message</see> objects after they are
    /// no longer needed</b>; this is accomplished by calling <see cref="Message.Dispose"/>.
    /// Even though <see cref="TIBCO.Rendezvous.Message">Message</see>
    /// supports the <see cref="System.IDisposable">IDisposable</see> interface, the reason for 
    /// this explicit destruction is because the garbage collector does not
    /// track the native memory it consumes.  If you wait for
    /// the finalize to occur, you will have no way of knowing how much memory
    /// is consumed before the garbage collector cleans up the
    /// <see cref="TIBCO.Rendezvous.Message">Message</see> object or how long that may take.</remarks>
    public class Message : IDisposable
    {
        //Used to prevent memory leaks; if true, the native Message has been destroyed.
        private bool destroyed = false;

        /// <summary>The lowest custom data type ID number for which custom packing rules may be provided.</summary>
        public static byte MinimumCustomDataTypeID = 128;

        /// <summary>The highest custom data type ID number for which custom packing rules may be provided.</summary>
        public static byte MaximumCustomDataTypeID = 255;

        private object source = null;

        /// <summary>
        /// This maps a managed Type to its adapter and is used when adding or updating custom
        /// fields. It is shared by every Message in the process.
        /// </summary>
        internal static IDictionary CustomDataTypeAdaptersByType = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// This maps a TypeID to its adapter, so a received custom field can be matched to its
        /// adapter by its numeric type. It is shared process-wide.
        /// </summary>
        internal static IDictionary CustomDataTypeAdaptersByTypeID = Hashtable.Synchronized(new Hashtable());

        internal IntPtr nativeMessage;
        private uint initialSize;

        /// <summary>
        /// The number of fields in the message.
        /// </summary>
        public uint FieldCount
        {
            get
            {
                // This may allocate the native message if it does not yet exist.
                return GetFieldCount();
            }
        }

        /// <summary>
        /// The number of fields in the message, as an int.
        /// </summary>
        public int FieldCountAsInt
        {
            get
            {
                // Convert.ToInt32 throws OverflowException if the count exceeds int.MaxValue.
                return Convert.ToInt32(GetFieldCount());
            }
        }

        /// <summary>
        /// The size of the message.
        /// </summary>
        /// <remarks>The size in bytes of the message is determined by summing the
        /// sizes of each field contained in the message.</remarks>
        public uint Size
        {
            get
            {
                // This is the serialised size, and it creates the native message if needed.
                return GetSize();
            }
        }

        /// <summary>
        /// The subject to be delivered with the message send.
        /// </summary>
        /// <remarks>The subject of the message can determine which local applications
        /// receive the message.  The send subject is used when the message is sent.
        /// If a listener has been established with the same network, service, and
        /// subject, the listener will receive the message.  Presently from 1 to 8
        /// onSend dots are supported in a subject name; we recommend only a single
        /// '.' until further notice.  If an onSend is used in a subject, a listener with
        /// a matching onSend can be created.</remarks>
        /// <seealso cref="TransportBase.CreateListener"/>
        /// <seealso cref="Message.ReplySubject"/>
        public string SendSubject
        {
            get
            {
                return GetSendSubject();
            }
            set
            {
                SetSendSubject(value);
            }
        }

        /// <summary>
        /// The subject to be delivered as the reply subject of the message.
        /// </summary>
        /// <remarks>The reply subject of the message is used when the message is sent.  
        /// A reply subject informs the recipient of the message where they may reply
        /// if they need to.  When building up the reply subject, keep in mind inbox names
        /// that are usually set by RV automatically.</remarks>
        /// <seealso cref="Message.SendSubject"/>
        public string ReplySubject
        {
            get
            {
                return GetReplySubject();
            }
            set
            {
                SetReplySubject(value);
            }
        }

        /// <summary>
        /// Registers custom data types so that messages can be serialized into RV
        /// format or deserialized into user-defined data types.
        /// </summary>
        /// <param name="type">The <see cref="System.Type"/> to be associated with the
        /// <c>customDataTypeAdapter</c></param>
        /// <param name="customDataTypeAdapter">The object that adapts the custom data
        /// type to and from RV-recognized data types.</param>
        /// <remarks>This method only registers the custom data type packer with the 
        /// current application, if another Rendezvous application needs the custom
        /// data types it will need to register it as well.</remarks>
        public static void RegisterCustomDataType(Type type, ICustomDataTypeAdapter customDataTypeAdapter)
        {
            // TypeID must lie in the custom range, 128..255 with the current values. Both bounds
            // are public static fields, so the allowed range follows any change to them.
            if (customDataTypeAdapter.TypeID < Message.MinimumCustomDataTypeID ||
                customDataTypeAdapter.TypeID > Message.MaximumCustomDataTypeID)
            {
                throw new InvalidOperationException("Custom data types' IDs must be >= to Message.MinimumCustomDataTypeID and <= to Message.MaximumCustomDataTypeID.");
            }

            //Register a C++ function pointer which will be used to pack and unpack
            //the user-defined data type into an RV data type.
            MessageToolbox.tibrvMsg_SetOpaqueHandlers(customDataTypeAdapter.TypeID);

            // Registering again for the same type or ID replaces the earlier adapter. The maps are
            // Hashtable.Synchronized, so concurrent registrations do not corrupt them. The two
            // writes are not done as one atomic step, though.
            CustomDataTypeAdaptersByType[type] = customDataTypeAdapter;
            CustomDataTypeAdaptersByTypeID[customDataTypeAdapter.TypeID] = customDataTypeAdapter;
        }

        /// <summary>
        /// Initializes a <see cref="TIBCO.Rendezvous.Message">Message</see> 
        /// with an initial size of 512 bytes.
        /// </summary>
        public Message() : this(512)
        {}

        /// <summary>
        /// Initializes a <see cref="TIBCO.Rendezvous.Message">Message</see> 
        /// with the specified initial size.
        /// </summary>
        /// <param name="initialSize">Initial storage for the message.</param>
        /// <remarks>If you know the approximate size of your message, it is more
        /// efficient (in terms of memory <u>and</u> time) to specify it in the constructor.</remarks>
        public Message(int initialSize) : this((uint)initialSize)
        {}

        /// <summary>
        /// Initializes a <see cref="TIBCO.Rendezvous.Message">Message</see> 
        /// with the specified initial size.
        /// </summary>
        /// <param name="initialSize">Initial storage for the message.</param>
        /// <remarks>If you know the approximate size of your message, it is more
        /// efficient (in terms of memory <u>and</u> time) to specify it in the constructor.</remarks>
        public Message(uint initialSize)
        {
            // The handle starts at zero and CreateNativeMessage allocates it with initialSize. The
            // same lazy path is used by methods that find a zero handle.
            this.nativeMessage = IntPtr.Zero;
            this.initialSize = initialSize;

            CreateNativeMessage();
        }

        /// <summary>
        /// Creates a message from an array of bytes.
        /// </summary>
        /// <param name="bytes">buffer holding serialized message</param>
        public Message(byte[] bytes)
        {
            // The bytes are copied to unmanaged memory for the native call. The buffer is freed on
            // both the success path and the failure path.
            IntPtr byteBuffer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, byteBuffer, bytes.Length);

            Status returnStatus = Status.OK;
            // CreateFromBytes builds a new native message from the buffer. The buffer is released
            // right after the call, so the native side must not keep the pointer.
            if ((returnStatus = MessageToolbox.tibrvMsg_CreateFromBytes(out this.nativeMessage, 
                byteBuffer)) != Status.OK)
            {
                Marshal.FreeHGlobal(byteBuffer);
                this.nativeMessage = IntPtr.Zero;
                // initialSize is 0 for messages not built from a size, so any later lazy creation
                // uses the native default.
                this.initialSize = 0;
                throw new RendezvousException(returnStatus);
            }
            Marshal.FreeHGlobal(byteBuffer);

            this.initialSize = 0;
        }

        /// <summary>
        /// Creates a copy of the <c>message</c>.
        /// </summary>
        /// <param name="message">The message to be copied.</param>
        public Message(Message message)
        {
            IntPtr bytes;
            // The copy is made by serialising the source to bytes and rebuilding from them. The
            // result is an independent native message rather than a shared handle.
            Status returnStatus = MessageToolbox.tibrvMsg_GetAsBytes(message.nativeMessage, out bytes);
            if (returnStatus != Status.OK)
            {
                this.nativeMessage = IntPtr.Zero;
                this.initialSize = 0;
                throw new RendezvousException(returnStatus);
            }
            returnStatus = MessageToolbox.tibrvMsg_CreateFromBytes(out this.nativeMessage, bytes);
            // This keeps the source alive until CreateFromBytes has read the buffer. That buffer
            // belongs to the source's native message, and finalising the source earlier would free
            // it.
            GC.KeepAlive(message);
            if (returnStatus != Status.OK)
            {
                this.nativeMessage = IntPtr.Zero;
                this.initialSize = 0;
                throw new RendezvousException(returnStatus);
            }

            this.initialSize = 0;
        }

        /// <summary>
        /// Destroys the native Rendezvous message object.
        /// </summary>
        protected void DestroyNativeMessage()
        {
            // This is guarded by both the flag and a zero handle. Calling it twice, from Dispose
            // and then the finalizer, or on a message whose native handle was never created, does
            // nothing.
            if (!this.destroyed && this.nativeMessage != IntPtr.Zero)
            {
                Status returnStatus = Status.OK;
                // If the native destroy fails, destroyed stays false. A later Dispose or the
                // finalizer will then try again.
                if ((returnStatus = MessageToolbox.tibrvMsg_Destroy(this.nativeMessage)) != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }

                // The flag is set only after a successful destroy. nativeMessage keeps its old
                // value, so CreateNativeMessage does not recreate it. Later calls still pass the
                // destroyed handle to native code.
                this.destroyed = true;
            }
        }

        /// <summary>
        /// Dispose of the message.
        /// </summary>
        /// <remarks>
        /// It is recommended that this method be explictly called whenever the
        /// message is not needed.  This method supports IDisposeable.  Alternatively,
        /// wait for garbage collection; although this may take much longer as explained
        /// under "Memory management issues" above.
        /// </remarks>
        public void Dispose()
        {
            //We have done nothing more than destroy the native message in this
            //method.  The Suppress tells the garbage collector not to bother
            //calling the finalizer later when it would be useless and
            //cause a second attempt to destroy the message.  Attempting
            //to destroy a message a second time is harmless, but why bother
            //the garbage collector?
            DestroyNativeMessage();
            // This is called after DestroyNativeMessage. If the destroy throws, the finalizer
            // stays registered and gets another chance to release the native message.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destroys the native Rendezvous message object if it hasn't already been
        /// destroyed.
        /// </summary>
        /// <remarks>This method is called by the garbage collector.  The behavior
        /// includes testing whether the message has already been destroyed, so a
        /// message that was released through <see cref="Message.Dispose"/> is not
        /// destroyed a second time.  Also potentially confusing 
        /// is the possibility that the native message has been detached from this
        /// managed <see cref="Message">Message</see> object; but the native object
        /// will be handling the cleanup of its own data, requiring no additional
        /// work.</remarks>
        ~Message()
        {
            // A finalizer must not let exceptions escape, because that would take down the
            // process. Any failure to destroy is therefore swallowed here.
            try
            {
                DestroyNativeMessage();
            }
            catch
            {}
        }

        /// <summary>
        /// Expand the allocated space to contain more message data.
        /// </summary>
        /// <param name="additionalStorage">The amount of extra storage to expand by.</param>
        public void Expand(uint additionalStorage)
        {
            CreateNativeMessage();

            Status returnStatus = Status.OK;
            // KeepAlive after each native call stops the finalizer from destroying the native
            // message while the call is still using the handle.
            returnStatus = MessageToolbox.tibrvMsg_Expand(this.nativeMessage, additionalStorage);
            GC.KeepAlive(this);

            if (returnStatus != Status.OK)
            {
                throw new RendezvousException(returnStatus);
            }
        }

        /// <summary>
        /// Clears out the contents of the message.
        /// </summary>
        public void Reset()
        {
            CreateNativeMessage();

            Status returnStatus = Status.OK;
            returnStatus = MessageToolbox.tibrvMsg_Reset(this.nativeMessage);
            GC.KeepAlive(this);

            if (returnStatus != Status.OK)
            {
                throw new RendezvousException(returnStatus);
            }
        }

        /// <summary>
        /// Serialize the message to an array of bytes.
        /// </summary>
        /// <returns>The serialized message.</returns>
        public byte[] ToByteArray()
        {
            CreateNativeMessage();

            IntPtr buffer;
            Status returnStatus = Status.OK;
            // GetAsBytes yields a pointer into data owned by the native message. The length comes
            // from GetSize, and the bytes are copied out before the method returns.
            returnStatus = MessageToolbox.tibrvMsg_GetAsBytes(this.nativeMessage, out buffer);
            
            if (returnStatus != Status.OK)
            {
                throw new RendezvousException(returnStatus);
            }

            // The byte size is the serialised length, so exactly that many bytes are copied from
            // the buffer.
            uint size = GetSize();
            byte[] bytes = new byte[size];
            Marshal.Copy(buffer, bytes, 0, (int)size);
            // The message is kept alive until the copy from its native buffer has finished.
            GC.KeepAlive(this);

            return bytes;
        }

        /// <summary>
        /// Returns a string representation of the message.
        /// </summary>
        /// <returns>A string representation of the message.</returns>
        public override string ToString()
        {
            // MarkReferences and ClearReferences bracket the conversion, and the string pointer is
            // copied with PtrToStringAnsi before the clear. The failure path clears too, so the
            // pair stays balanced.
            MessageToolbox.tibrvMsg_MarkReferences(this.nativeMessage);
            IntPtr stringPointer = IntPtr.Zero;
            Status status = Status.OK;
            status = MessageToolbox.tibrvMsg_ConvertToString(this.nativeMessage, out stringPointer);
            if (status != Status.OK)
            {
                MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                throw new RendezvousException(status);
            }
            // The text is decoded as ANSI here, whereas the other readers in this class use
            // Environment.DecodeString.
            String text = Marshal.PtrToStringAnsi(stringPointer);
            MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
            GC.KeepAlive(this);
            return text;
        }

        /// <summary>
        /// Adds a message field to the message.
        /// </summary>
        /// <param name="messageField">The message field to be added.</param>
        public void AddField(MessageField messageField)
        {
            // The cast of data must match the declared type. A mismatch throws
            // InvalidCastException before anything reaches native code.
            switch(messageField.type)
            {
                case NativeValueType.message:
                    AddField(messageField.name,
                        (Message)messageField.data,
                        messageField.id);
                    break;

                // The date case also covers dateTime, which shares its value.
                case NativeValueType.date: 
                //NativeValueType.dateTime is an alias for NativeValueType.date
                    AddField(messageField.name,
                        (System.DateTime)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.opaque:
                    AddField(messageField.name,
                        (Opaque)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.text:
                    AddField(messageField.name,
                        (string)messageField.data,
                        messageField.id);
                    break;


                case NativeValueType.boolean:
                    AddField(messageField.name,
                        (bool)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i8:
                    AddField(messageField.name,
                        (sbyte)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u8:
                    AddField(messageField.name,
                        (byte)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i16:
                    AddField(messageField.name,
                        (short)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u16:
                    AddField(messageField.name,
                        (ushort)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i32:
                    AddField(messageField.name,
                        (int)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u32:
                    AddField(messageField.name,
                        (uint)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i64:
                    AddField(messageField.name,
                        (long)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u64:
                    AddField(messageField.name,
                        (ulong)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f32:
                    AddField(messageField.name,
                        (float)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f64:
                    AddField(messageField.name,
                        (double)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.ipPort16:
                    AddField(messageField.name,
                        (IPPort)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.ipAddress32:
                    AddField(messageField.name,
                        (IPAddress)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i8Array:
                    AddField(messageField.name,
                        (sbyte[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u8Array:
                    AddField(messageField.name,
                        (byte[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i16Array:
                    AddField(messageField.name,
                        (short[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u16Array:
                    AddField(messageField.name,
                        (ushort[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i32Array:
                    AddField(messageField.name,
                        (int[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u32Array:
                    AddField(messageField.name,
                        (uint[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i64Array:
                    AddField(messageField.name,
                        (long[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u64Array:
                    AddField(messageField.name,
                        (ulong[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f32Array:
                    AddField(messageField.name,
                        (float[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f64Array:
                    AddField(messageField.name,
                        (double[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.textArray:
                    AddField(messageField.name,
                        (string[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.messageArray:
                    AddField(messageField.name,
                        (Message[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.xmlDocument:
                    AddField(messageField.name,
                        (XmlDocument)messageField.data,
                        messageField.id);
                    break;

                // Any type not listed is treated as a registered custom type, so data must
                // implement ICustomDataType.
                default:
                    AddField(messageField.name,
                        (ICustomDataType)messageField.data,
                        messageField.id);
                    break;
            }
        }

        /// <summary>
        /// Adds the name of a message field with a message value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, Message fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a message value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, Message fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // A nested message whose native handle was never created is given an empty one. This
            // avoids passing a zero handle to the native call.
            if (fieldValue.nativeMessage == IntPtr.Zero)
                fieldValue.CreateNativeMessage();

            // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddMsgEx(this.nativeMessage, 
                    fieldNamePointer, fieldValue.nativeMessage, fieldId);
                GC.KeepAlive(this);
                // The nested message must also stay alive until the native call returns, since its
                // handle is being read.
                GC.KeepAlive(fieldValue);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                // The name was encoded into CoTaskMem memory, so it is released with
                // FreeCoTaskMem. The finally block runs whether or not the add throws.
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a <see cref="TIBCO.Rendezvous.Message">date
        /// date</see>    to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, DateTime fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a date
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, DateTime fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            //convert date to seconds and nanoseconds since 1/1/1970
            long ticks = fieldValue.Ticks - new DateTime(1970, 1, 1).Ticks;

            NativeDateTime nativeField = new NativeDateTime();
            nativeField.secData = (ticks / TimeSpan.TicksPerSecond);
            // 1000000000 / TicksPerSecond is 100, so each 100 ns tick adds 100 ns. For ticks below
            // zero, the remainder is negative, and the uint cast holds the wrapped value until the
            // adjustment below.
            nativeField.nsecData = (uint)((ticks % TimeSpan.TicksPerSecond) * (1000000000 / TimeSpan.TicksPerSecond));
            // This normalises a pre-1970 time so the seconds round down and the nanoseconds lie in
            // 0..999999999. For example, -1.5 s is -15000000 ticks. It starts as sec -1 with a
            // remainder of -500000000 ns. It ends as sec -2 and nsec 500000000, because adding
            // 1000000000 to the wrapped uint gives 500000000.
            if (ticks < 0 && nativeField.nsecData != 0)
            {
                --nativeField.secData;
                nativeField.nsecData = 1000000000 + nativeField.nsecData;
            }

            // The native date struct is marshalled to unmanaged memory and freed with FreeHGlobal
            // in the finally block below, matching this allocation.
            IntPtr nativeFieldPointer = Marshal.AllocHGlobal(Marshal.SizeOf(nativeField));
            Marshal.StructureToPtr(nativeField, nativeFieldPointer, false);

            // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddDateTimeEx(this.nativeMessage, 
                    fieldNamePointer, nativeFieldPointer, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
                Marshal.FreeHGlobal(nativeFieldPointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a <see cref="TIBCO.Rendezvous.Opaque">Opaque</see> 
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, Opaque fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an 
        /// <see cref="TIBCO.Rendezvous.Opaque">Opaque</see> value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, Opaque fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // The opaque value's byte array is passed with its length. An empty array adds a
            // zero-length field.
            byte[] value = fieldValue.Value;

            // AddOpaque requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddOpaqueEx(this.nativeMessage, 
                    fieldNamePointer, value, (uint)value.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a string value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, string fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a string value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, string fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // The value is encoded separately from the name. Both are freed in finally, in reverse
            // order of encoding.
            IntPtr fieldValuePointer = Environment.EncodeString(fieldValue);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddStringEx(this.nativeMessage, 
                    fieldNamePointer, fieldValuePointer, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldValuePointer);
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a boolean value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, bool fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a boolean value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, bool fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                // The boolean is passed to native code as the integer 1 or 0.
                returnStatus = MessageToolbox.tibrvMsg_AddBoolEx(this.nativeMessage, 
                    fieldNamePointer, fieldValue ? 1 : 0, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a signed byte
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, sbyte fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a signed
        /// byte value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, sbyte fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI8Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an unsigned byte
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, byte fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an unsigned
        /// byte value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, byte fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU8Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a signed short int
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, short fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a signed
        /// short int value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, short fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI16Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an unsigned short int
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ushort fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an unsigned
        /// short int value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ushort fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU16Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a signed long int
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, int fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a signed
        /// long int value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, int fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI32Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an unsigned long int
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, uint fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an unsigned
        /// long int value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, uint fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU32Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a signed 64bit
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, long fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a signed
        /// 64bit value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, long fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI64Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an unsigned 64bit
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ulong fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an unsigned
        /// 64bit value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ulong fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU64Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a single precision
        /// float value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, float fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a single precision
        /// float value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, float fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddF32Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a double precision
        /// float value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, double fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with a double precision
        /// float value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, double fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddF64Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an IP address and port
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, IPPort fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an IP address and port
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, IPPort fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddIPPort16Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue.Value, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an IP address
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, IPAddress fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an IP address
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, IPAddress fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            byte[] values = fieldValue.GetAddressBytes();
            uint value = ((uint)values[3]) << 24;
            value += ((uint)values[2]) << 16;
            value += ((uint)values[1]) << 8;
            value += values[0];

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddIPAddr32Ex(this.nativeMessage, 
                    fieldNamePointer, value, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of signed
        /// byte values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, sbyte[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of signed byte values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, sbyte[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI8ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of unsigned
        /// byte values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, byte[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of unsigned byte values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, byte[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU8ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of signed
        /// short int values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, short[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of signed short int values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, short[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI16ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of unsigned
        /// short int values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ushort[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of unsigned short int values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ushort[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU16ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of signed
        /// long int values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, int[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of signed long int values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, int[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI32ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of unsigned
        /// long values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, uint[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of unsigned long values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, uint[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU32ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of signed
        /// 64bit values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, long[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of signed 64bit values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, long[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddI64ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of unsigned
        /// 64bit values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ulong[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of unsigned 64bit values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        [CLSCompliant(false)]
        public void AddField(string fieldName, ulong[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddU64ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of single precision
        /// float values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, float[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of single precision float values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, float[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddF32ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of double precision
        /// float values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, double[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of double precision float values to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, double[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddF64ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of strings
        /// value to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, string[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of strings to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, string[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // We need to encode each string in the array separately.
            IntPtr[] encodedFieldValues = new IntPtr[fieldValue.Length];
            // Each string is encoded into its own CoTaskMem block. All of them are freed in the
            // finally block after the native call.
            for (int index = 0; index < encodedFieldValues.Length; ++index)
            {
                encodedFieldValues[index] = Environment.EncodeString(fieldValue[index]);
            }

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddStringArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    encodedFieldValues, (uint)encodedFieldValues.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                for (int index = 0; index < encodedFieldValues.Length; ++index)
                {
                    // This releases every encoded element before the name, whether the add
                    // succeeded or threw.
                    Marshal.FreeCoTaskMem(encodedFieldValues[index]);
                }
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an array of messages
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, Message[] fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an array
        /// of messages to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, Message[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // Pull out the native messages in the array
            IntPtr[] encodedFieldValues = new IntPtr[fieldValue.Length];
            for (int index = 0; index < encodedFieldValues.Length; ++index)
            {
                // Only the raw handles are collected here. Unlike the single-message overload, a
                // zero handle in an element is not created first; the elements are kept alive
                // through the array after the native call.
                encodedFieldValues[index] = fieldValue[index].nativeMessage;
            }

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddMsgArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    encodedFieldValues, (uint)encodedFieldValues.Length, fieldId);
                GC.KeepAlive(this);
                GC.KeepAlive(fieldValue);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with an XML value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, XmlDocument fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field and ID with an XML value
        /// to the message.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId">A number that uniquely identifies a field in
        /// situations where ordering is unreliable.  For example, the Byzantine
        /// networks currently used in TIBCO Rendezvous can drop out-of-order
        /// packets of data.</param>
        public void AddField(string fieldName, XmlDocument fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // The document is serialised to text through XmlTextWriter. Flush is required before
            // ToString reads the writer, or buffered output is missing.
            StringWriter xmlWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(xmlWriter);
            fieldValue.WriteTo(xmlTextWriter);
            xmlTextWriter.Flush();

           // AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // Convert the XML string to an ANSI unicode IntPtr
            IntPtr fieldValuePointer = Environment.EncodeString(xmlWriter.ToString());

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddXmlEx(this.nativeMessage, 
                    fieldNamePointer, 
                    fieldValuePointer, OsHelper.StringLen(fieldValuePointer), fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldValuePointer);
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds a field of <c>XmlType</c> but is very likely to have been
        /// encoded with a text format containing embedded tags.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        public void AddStringAsXml(string fieldName, string fieldValue)
        {
            AddStringAsXml(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds a field of <c>XmlType</c> that is very likely to have been
        /// encoded with a text format containing embedded tags.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <param name="fieldId"></param>
        public void AddStringAsXml(string fieldName, string fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            //AddMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // Convert the XML string to an ANSI unicode IntPtr
            IntPtr fieldValuePointer = Environment.EncodeString(fieldValue);

            Status returnStatus = Status.OK;
            try
            {
                // This stores the string as an XML-typed field without parsing it, so text that is
                // not well-formed XML is accepted as is.
                returnStatus = MessageToolbox.tibrvMsg_AddXmlEx(this.nativeMessage, fieldNamePointer, 
                    fieldValuePointer, OsHelper.StringLen(fieldValuePointer), fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldValuePointer);
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Adds the name of a message field with a value that was previously registered
        /// as a custom data type via <see cref="RegisterCustomDataType"/>.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        public void AddField(string fieldName, ICustomDataType fieldValue)
        {
            AddField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Adds the name of a message field with a value that was previously registered
        /// as a custom data type via <see cref="RegisterCustomDataType"/>.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValue">The contents of the message field.</param>
        /// <param name="fieldId"></param>
        public void AddField(string fieldName, ICustomDataType fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // The lookup uses the exact runtime type. A subclass of a registered type finds no
            // adapter and fails with InvalidType, as does a type that was never registered.
            ICustomDataTypeAdapter customDataTypeAdapter = CustomDataTypeAdaptersByType[fieldValue.GetType()] as ICustomDataTypeAdapter;
            if (customDataTypeAdapter == null)
                throw new RendezvousException(Status.InvalidType);

            // A null result from the adapter is treated as "cannot encode" and reported as
            // InvalidType. No field is added in that case.
            byte[] serializedData = customDataTypeAdapter.Encode(fieldValue);
            if (serializedData == null)
                throw new RendezvousException(Status.InvalidType);

            NativeMessageField nativeMessageField = new NativeMessageField();
            nativeMessageField.name = Environment.EncodeString(fieldName);
            nativeMessageField.size = (uint)serializedData.Length;
            // A custom value is a single element, so the count is 1, and size is the encoded byte
            // length.
            nativeMessageField.count = 1;
            // The encoded bytes are copied into unmanaged memory, because the native field record
            // holds a raw pointer. The finally block frees it with FreeHGlobal to match this
            // AllocHGlobal. The name is freed with FreeCoTaskMem to match how it was encoded.
            nativeMessageField.data.opaqueData = Marshal.AllocHGlobal(serializedData.Length);
            Marshal.Copy(serializedData, 0, nativeMessageField.data.opaqueData, serializedData.Length);
            nativeMessageField.id = fieldId;
            // The native type of the field is the adapter's TypeID. RegisterCustomDataType has
            // already limited it to MinimumCustomDataTypeID..MaximumCustomDataTypeID, which is
            // 128..255 as set here.
            nativeMessageField.type = customDataTypeAdapter.TypeID;

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_AddField(this.nativeMessage,
                    ref nativeMessageField);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(nativeMessageField.data.opaqueData);
                Marshal.FreeCoTaskMem(nativeMessageField.name);
            }
        }

        /// <summary>
        /// Gets a published field with the given name.
        /// </summary>
        /// <param name="fieldName">The name of the field to retrieve.</param>
        /// <returns>A new <see cref="TIBCO.Rendezvous.MessageField">MessageField</see>
        /// representing the given field.</returns>
        /// <remarks>The index of the field that is retrieved is the first index of the
        /// named field.  This function is linear in speed; it is recommended
        /// primarily for exchange between nodes that implement a message
        /// exchange protocol.</remarks>
        public MessageField GetField(string fieldName)
        {
            return GetField(fieldName, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Gets a published field with the given name and ID value.
        /// </summary>
        /// <param name="fieldName">The name of the field to retrieve.</param>
        /// <param name="fieldId">The ID of the field to retrieve.</param>
        /// <returns>A new <see cref="TIBCO.Rendezvous.MessageField">MessageField</see>
        /// representing the given field.</returns>
        /// <remarks>The index of the field that is retrieved is the first index of the
        /// named field.  This function is linear in speed; it is recommended
        /// primarily for exchange between nodes that implement a message
        /// exchange protocol.</remarks>
        public MessageField GetField(string fieldName, ushort fieldId)
        {
            CreateNativeMessage();

            try
            {
                // A field index of -1 and instance 0 select a lookup by name and id rather than by
                // position.
                MessageField returnField = 
                    new MessageField(this, fieldName, fieldId, MessageField.NoSpecificIndex, MessageField.NoSpecificInstance);
                // A field that resolves to no data is reported as null, the same as a missing
                // field.
                if (returnField.data == null)
                    return null;
                return returnField;
            }
            catch (RendezvousException rendezvousException)
            {
                // Only NotFound becomes null. Any other native status is rethrown to the caller.
                if (rendezvousException.Status == Status.NotFound)
                    return null;
                else
                    throw rendezvousException;
            }
        }

        /// <summary>
        /// Gets a published field with the name given, with a 
        /// field type of <see cref="TIBCO.Rendezvous.XmlType">XmlType</see>, and
        /// formats the data contained therein into a text string.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns>The value of the specified XML field as a <c>String</c>.</returns>
        public string GetXmlAsString(string fieldName)
        {
            return GetXmlAsString(fieldName, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Gets a published field with the name and ID given, with a 
        /// field type of <c>XmlType</c>, and formats the data contained therein
        /// into a text string.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldId"></param>
        /// <returns>The value of the specified XML field as a <c>String</c>.</returns>
        public string GetXmlAsString(string fieldName, ushort fieldId)
        {
            CreateNativeMessage();
            // References are marked before the lookup. The field data pointer returned below
            // points into native memory that is only read between this mark and the matching
            // clear.
            MessageToolbox.tibrvMsg_MarkReferences(this.nativeMessage);
            NativeMessageField nativeField = MessageField.stEmptyNativeMessageField;

            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                // A missing name surfaces here as a RendezvousException. Unlike GetField, this
                // method does not turn NotFound into a null return.
                returnStatus = MessageFieldToolbox.tibrvMsg_GetFieldEx(this.nativeMessage,
                    fieldNamePointer, out nativeField, fieldId);
                if (returnStatus != Status.OK)
                {
                    MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }

            // A field with the requested name but a non-XML type is reported as ArgumentsConflict
            // rather than NotFound.
            if (nativeField.type != NativeValueType.xmlDocument)
            {
                MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                throw new RendezvousException(Status.ArgumentsConflict);
            }

            // Decode the XML text before ClearReferences. The field data pointer refers into the
            // native message, so it is read while the references are still marked. Each earlier
            // throw also calls ClearReferences before leaving.
            string xmlText = Environment.DecodeString(nativeField.data.arrayData, nativeField.size);
            MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
            return xmlText;
        }

        /// <summary>
        /// Gets a published field with by index given, with a 
        /// field type of <c>XmlType</c>, and formats the data contained therein
        /// into a text string.
        /// </summary>
        /// <param name="fieldIndex"></param>
        /// <returns>The value of the specified XML field as a <c>String</c>.</returns>
        public string GetXmlAsStringByIndex(uint fieldIndex)
        {
            CreateNativeMessage();
            MessageToolbox.tibrvMsg_MarkReferences(this.nativeMessage);
            NativeMessageField nativeField = MessageField.stEmptyNativeMessageField;

            Status returnStatus = Status.OK;
            if ((returnStatus = MessageFieldToolbox.tibrvMsg_GetFieldByIndex(
                this.nativeMessage, out nativeField, fieldIndex)) != Status.OK)
            {
                MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                throw new RendezvousException(returnStatus);
            }

            // A field at this index that is not XML throws ArgumentsConflict after the references
            // are cleared.
            if (nativeField.type != NativeValueType.xmlDocument)
            {
                MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                throw new RendezvousException(Status.ArgumentsConflict);
            }

            // The XML text is read while references are still marked, and only then cleared. The
            // type check above and the failed lookup both clear before throwing, so every path
            // runs exactly one ClearReferences.
            string xmlText = Environment.DecodeString(nativeField.data.arrayData, nativeField.size);
            MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
            return xmlText;
        }

        /// <summary>
        /// Returns a message field at the given zero-based index of the message.
        /// </summary>
        /// <param name="fieldIndex">The zero-based index of the field.</param>
        /// <returns>A new <see cref="TIBCO.Rendezvous.MessageField">MessageField</see>
        /// representing the field at the given zero-based index.</returns>
        [CLSCompliant(false)]
        public MessageField GetFieldByIndex(uint fieldIndex)
        {
            CreateNativeMessage();

            try
            {
                // A null name with an explicit index selects the field by position, starting at 0.
                MessageField returnField = new MessageField(
                    this, null, MessageField.NoSpecificId, fieldIndex, MessageField.NoSpecificInstance);
                if (returnField.data == null)
                    return null;
                return returnField;
            }
            catch (RendezvousException rendezvousException)
            {
                if (rendezvousException.Status == Status.NotFound)
                    return null;
                else
                    throw rendezvousException;
            }
        }

        /// <summary>
        /// Gets the field with the given name and instance number.
        /// </summary>
        /// <param name="fieldName">The name of the field to get.</param>
        /// <param name="instanceNumber">The instance number of the field to get;
        /// field instance numbers start at 0.</param>
        /// <returns>The <see cref="TIBCO.Rendezvous.MessageField">MessageField</see> in the
        /// message.</returns>
        [CLSCompliant(false)]
        public MessageField GetFieldInstance(string fieldName, uint instanceNumber)
        {
            CreateNativeMessage();

            try
            {
                // A lookup by name with an instance number picks the n-th field of that name,
                // counting from 0. The id is ignored, passed as 0.
                MessageField returnField = new MessageField(
                    this, fieldName, MessageField.NoSpecificId, MessageField.NoSpecificIndex, instanceNumber);
                if (returnField.data == null)
                    return null;
                return returnField;
            }
            catch (RendezvousException rendezvousException)
            {
                // A missing instance returns null, and other errors propagate.
                if (rendezvousException.Status == Status.NotFound)
                    return null;
                else
                    throw rendezvousException;
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="messageField">The replacement message field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(MessageField messageField)
        {
            // This dispatches the same way as AddField(MessageField). data must hold the CLR type
            // that matches the declared native type.
            switch(messageField.type)
            {
                case NativeValueType.message:
                    UpdateField(messageField.name,
                        (Message)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.date:
                    UpdateField(messageField.name,
                        (System.DateTime)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.opaque:
                    UpdateField(messageField.name,
                        (Opaque)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.text:
                    UpdateField(messageField.name,
                        (string)messageField.data,
                        messageField.id);
                    break;


                case NativeValueType.boolean:
                    UpdateField(messageField.name,
                        (bool)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i8:
                    UpdateField(messageField.name,
                        (sbyte)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u8:
                    UpdateField(messageField.name,
                        (byte)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i16:
                    UpdateField(messageField.name,
                        (short)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u16:
                    UpdateField(messageField.name,
                        (ushort)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i32:
                    UpdateField(messageField.name,
                        (int)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u32:
                    UpdateField(messageField.name,
                        (uint)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i64:
                    UpdateField(messageField.name,
                        (long)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u64:
                    UpdateField(messageField.name,
                        (ulong)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f32:
                    UpdateField(messageField.name,
                        (float)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f64:
                    UpdateField(messageField.name,
                        (double)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.ipPort16:
                    UpdateField(messageField.name,
                        (IPPort)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.ipAddress32:
                    UpdateField(messageField.name,
                        (IPAddress)messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i8Array:
                    UpdateField(messageField.name,
                        (sbyte[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u8Array:
                    UpdateField(messageField.name,
                        (byte[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i16Array:
                    UpdateField(messageField.name,
                        (short[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u16Array:
                    UpdateField(messageField.name,
                        (ushort[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i32Array:
                    UpdateField(messageField.name,
                        (int[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u32Array:
                    UpdateField(messageField.name,
                        (uint[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.i64Array:
                    UpdateField(messageField.name,
                        (long[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.u64Array:
                    UpdateField(messageField.name,
                        (ulong[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f32Array:
                    UpdateField(messageField.name,
                        (float[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.f64Array:
                    UpdateField(messageField.name,
                        (double[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.textArray:
                    UpdateField(messageField.name,
                        (string[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.messageArray:
                    UpdateField(messageField.name,
                        (Message[])messageField.data,
                        messageField.id);
                    break;

                case NativeValueType.xmlDocument:
                    UpdateField(messageField.name,
                        (XmlDocument)messageField.data,
                        messageField.id);
                    break;

                // Unlisted types go through the custom adapter lookup.
                default:
                    UpdateField(messageField.name,
                        (ICustomDataType)messageField.data,
                        messageField.id);
                    break;
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, Message fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, Message fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // A replacement message with no native handle gets an empty one before the update, so
            // a zero handle is never passed.
            if (fieldValue.nativeMessage == IntPtr.Zero)
                fieldValue.CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateMsgEx(this.nativeMessage, 
                    fieldNamePointer, fieldValue.nativeMessage, fieldId);
                GC.KeepAlive(this);
                // The nested message is kept reachable until the native update has read its
                // handle.
                GC.KeepAlive(fieldValue);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, DateTime fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, DateTime fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            //convert date to seconds and nanoseconds since 1/1/1970
            long ticks = fieldValue.Ticks - new DateTime(1970, 1, 1).Ticks;

            NativeDateTime nativeField = new NativeDateTime();
            nativeField.secData = (ticks / TimeSpan.TicksPerSecond);
            // This uses the same conversion as AddField(DateTime). There are 100 ns per tick, and
            // a negative remainder is folded into the next lower second below.
            nativeField.nsecData = (uint)((ticks % TimeSpan.TicksPerSecond) * (1000000000 / TimeSpan.TicksPerSecond));
            // Pre-1970 values are normalised so the nanoseconds are never negative. For example,
            // -1.5 s becomes sec -2 and nsec 500000000.
            if (ticks < 0 && nativeField.nsecData != 0)
            {
                --nativeField.secData;
                nativeField.nsecData = 1000000000 + nativeField.nsecData;
            }

            // The date struct lives in HGlobal memory for the call and is released in finally.
            IntPtr nativeFieldPointer = Marshal.AllocHGlobal(Marshal.SizeOf(nativeField));
            Marshal.StructureToPtr(nativeField, nativeFieldPointer, false);

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateDateTimeEx(this.nativeMessage, 
                    fieldNamePointer, nativeFieldPointer, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
                Marshal.FreeHGlobal(nativeFieldPointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, Opaque fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, Opaque fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            byte[] value = fieldValue.Value;

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateOpaqueEx(this.nativeMessage, 
                    fieldNamePointer, value, (uint)value.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, string fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, string fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            IntPtr fieldValuePointer = Environment.EncodeString(fieldValue);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateStringEx(this.nativeMessage, 
                    fieldNamePointer, fieldValuePointer, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldValuePointer);
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, bool fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, bool fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateBoolEx(this.nativeMessage, 
                    fieldNamePointer, fieldValue ? 1 : 0, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, sbyte fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, sbyte fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI8Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, byte fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, byte fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU8Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, short fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, short fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI16Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ushort fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ushort fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU16Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, int fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, int fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI32Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, uint fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, uint fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU32Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, long fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, long fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI64Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ulong fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ulong fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU64Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, float fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, float fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateF32Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, double fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, double fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateF64Ex(this.nativeMessage, 
                    fieldNamePointer, fieldValue, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, IPPort fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, IPPort fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateIPPort16Ex(
                    this.nativeMessage, fieldNamePointer, fieldValue.Value, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, IPAddress fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, IPAddress fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            byte[] values = fieldValue.GetAddressBytes();
            uint value = ((uint)values[3]) << 24;
            value += ((uint)values[2]) << 16;
            value += ((uint)values[1]) << 8;
            value += values[0];

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateIPAddr32Ex(
                    this.nativeMessage, 
                    fieldNamePointer, value, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, sbyte[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, sbyte[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI8ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, byte[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, byte[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU8ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, short[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, short[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI16ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ushort[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ushort[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU16ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, int[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, int[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI32ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, uint[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, uint[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU32ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, long[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, long[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateI64ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ulong[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        [CLSCompliant(false)]
        public void UpdateField(string fieldName, ulong[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateU64ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, float[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, float[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateF32ArrayEx(
                    this.nativeMessage, fieldNamePointer,
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, double[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, double[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateF64ArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    fieldValue, (uint)fieldValue.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, string[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, string[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // We need to encode each string in the array separately.
            IntPtr[] encodedFieldValues = new IntPtr[fieldValue.Length];
            // Each array element is encoded separately and freed in finally after the update.
            for (int index = 0; index < encodedFieldValues.Length; ++index)
            {
                encodedFieldValues[index] = Environment.EncodeString(fieldValue[index]);
            }

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateStringArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    encodedFieldValues, (uint)encodedFieldValues.Length, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                for (int index = 0; index < encodedFieldValues.Length; ++index)
                {
                    Marshal.FreeCoTaskMem(encodedFieldValues[index]);
                }
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, Message[] fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, Message[] fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // Pull out the native messages in the array
            IntPtr[] encodedFieldValues = new IntPtr[fieldValue.Length];
            for (int index = 0; index < encodedFieldValues.Length; ++index)
            {
                // Only the raw handles of the elements are passed to the update.
                encodedFieldValues[index] = fieldValue[index].nativeMessage;
            }

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateMsgArrayEx(
                    this.nativeMessage, fieldNamePointer, 
                    encodedFieldValues, (uint)encodedFieldValues.Length, fieldId);
                GC.KeepAlive(this);
                GC.KeepAlive(fieldValue);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, XmlDocument fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, XmlDocument fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // The writer is flushed before ToString so the whole serialised document is captured.
            StringWriter xmlWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(xmlWriter);
            fieldValue.WriteTo(xmlTextWriter);
            xmlTextWriter.Flush();

           // UpdateMsg requires a NULL-terminated name
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);

            // Convert the XML string to an ANSI unicode IntPtr
            IntPtr fieldValuePointer = Environment.EncodeString(xmlWriter.ToString());

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateXmlEx(this.nativeMessage,
                    fieldNamePointer, 
                    fieldValuePointer, OsHelper.StringLen(fieldValuePointer), fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldValuePointer);
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, ICustomDataType fieldValue)
        {
            UpdateField(fieldName, fieldValue, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Updates the contents of an existing field, or adds a new one if the field
        /// name cannot be found in the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="fieldValue">The replacement value for the field.</param>
        /// <param name="fieldId">The message field ID to update; messages must before sent
        /// or the fieldId value will be ignored.</param>
        /// <remarks>
        /// The update strategy is to replace the first published instance of fieldName 
        /// that it locates in that exact place in the message.
        /// </remarks>
        public void UpdateField(string fieldName, ICustomDataType fieldValue, ushort fieldId)
        {
            CreateNativeMessage();

            // The adapter is found by the exact runtime type. An unregistered type, or a null
            // encoding, throws InvalidType before any native memory is allocated.
            ICustomDataTypeAdapter customDataTypeAdapter = CustomDataTypeAdaptersByType[fieldValue.GetType()] as ICustomDataTypeAdapter;
            if (customDataTypeAdapter == null)
                throw new RendezvousException(Status.InvalidType);

            byte[] serializedData = customDataTypeAdapter.Encode(fieldValue);
            if (serializedData == null)
                throw new RendezvousException(Status.InvalidType);

            NativeMessageField nativeMessageField = new NativeMessageField();
            nativeMessageField.name = Environment.EncodeString(fieldName);
            nativeMessageField.size = (uint)serializedData.Length;
            nativeMessageField.count = 1;
            // The encoded bytes are copied to unmanaged memory for the native record. This block
            // is released in finally with FreeHGlobal, and the name with FreeCoTaskMem, whether or
            // not the update succeeds.
            nativeMessageField.data.opaqueData = Marshal.AllocHGlobal(serializedData.Length);
            Marshal.Copy(serializedData, 0, nativeMessageField.data.opaqueData, serializedData.Length);
            nativeMessageField.id = fieldId;
            nativeMessageField.type = customDataTypeAdapter.TypeID;

            Status returnStatus = Status.OK;
            try
            {
                returnStatus = MessageToolbox.tibrvMsg_UpdateField(this.nativeMessage,
                    ref nativeMessageField);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(nativeMessageField.data.opaqueData);
                Marshal.FreeCoTaskMem(nativeMessageField.name);
            }
        }

        /// <summary>
        /// Removes the given message field, if it is present, from the message.
        /// </summary>
        /// <param name="messageField">The message field to be removed.</param>
        public void RemoveField(MessageField messageField)
        {
            CreateNativeMessage();
            // Removal uses the field's name and id only. Its type and data play no part.
            IntPtr fieldNamePointer = Environment.EncodeString(messageField.name);
            Status returnStatus = Status.OK;

            try
            {
                returnStatus = MessageToolbox.tibrvMsg_RemoveFieldEx(this.nativeMessage,
                    fieldNamePointer, messageField.id);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Removes the field with the given name, if it is present, from the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to be removed.</param>
        public void RemoveField(string fieldName)
        {
            RemoveField(fieldName, MessageField.NoSpecificId);
        }

        /// <summary>
        /// Removes the field given name and ID, if it is present, from the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to be removed.</param>
        /// <param name="fieldId">The ID of the field to be removed.</param>
        public void RemoveField(string fieldName, ushort fieldId)
        {
            CreateNativeMessage();
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);
            Status returnStatus = Status.OK;

            try
            {
                returnStatus = MessageToolbox.tibrvMsg_RemoveFieldEx(this.nativeMessage,
                    fieldNamePointer, fieldId);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// Removed the field with the given name and instance number, if
        /// it is present, from the message.
        /// </summary>
        /// <param name="fieldName">The name of the field to be removed.</param>
        /// <param name="instanceNumber">The instance number of the field
        /// to be removed; the first instance is 0.</param>
        [CLSCompliant(false)]
        public void RemoveFieldInstance(string fieldName, uint instanceNumber)
        {
            CreateNativeMessage();
            IntPtr fieldNamePointer = Environment.EncodeString(fieldName);
            Status returnStatus = Status.OK;

            try
            {
                // This removes the n-th occurrence of the name, counting from 0.
                returnStatus = MessageToolbox.tibrvMsg_RemoveFieldInstance(this.nativeMessage,
                    fieldNamePointer, instanceNumber);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(fieldNamePointer);
            }
        }

        /// <summary>
        /// This wraps an existing native handle without creating one. The new Message destroys it
        /// on Dispose or finalisation, so the caller must not destroy it too.
        /// </summary>
        internal Message(IntPtr nativeMessage)
        {
            this.nativeMessage = nativeMessage;
            // A zero initialSize means any later lazy creation uses the native default size.
            this.initialSize = 0;
        }

        //Ensures that nativeMessage is not IntPtr.Zero.
        internal void CreateNativeMessage()
        {
            Status returnStatus = Status.OK;

            // Creation happens only when the handle is zero, so repeated calls are cheap, and an
            // existing message is never replaced.
            if (this.nativeMessage == IntPtr.Zero)
            {
                if ((returnStatus = MessageToolbox.tibrvMsg_CreateEx(ref this.nativeMessage,
                    initialSize)) != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
        }

        /// <summary>
        /// Detaches the subject and reply subject fields from the message.  This
        /// is useful, for instance when you don't want to republish the subject fields.
        /// </summary>
        internal void Detach()
        {
            Status returnStatus = Status.OK;

            // This operates on the current handle without calling CreateNativeMessage, so the
            // message must already exist.
            returnStatus = MessageToolbox.tibrvMsg_Detach(nativeMessage);
            GC.KeepAlive(this);

            if (returnStatus != Status.OK)
            {
                throw new RendezvousException(returnStatus);
            }
        }

        /// <summary>
        /// The message is created on demand, so an unused message reports its count instead of
        /// failing on a zero handle.
        /// </summary>
        private uint GetFieldCount()
        {
            CreateNativeMessage();
            uint fieldCount;
            Status returnStatus = Status.OK;

            returnStatus = MessageToolbox.tibrvMsg_GetNumFields(nativeMessage, out fieldCount);
            GC.KeepAlive(this);

            if (returnStatus != Status.OK)
            {
                throw new RendezvousException(returnStatus);
            }

            return fieldCount;
        }

        /// <summary>
        /// This is the serialised byte size used by ToByteArray to size its copy.
        /// </summary>
        private uint GetSize()
        {
            CreateNativeMessage();
            uint size;
            Status returnStatus = Status.OK;

            returnStatus = MessageToolbox.tibrvMsg_GetByteSize(nativeMessage, out size);
            GC.KeepAlive(this);

            if (returnStatus != Status.OK)
            {
                throw new RendezvousException(returnStatus);
            }

            return size;
        }

        private void SetSendSubject(string subject)
        {
            CreateNativeMessage();

            // The encoded subject is freed in finally whether or not the native set succeeds.
            IntPtr subjectPointer = Environment.EncodeString(subject);
            Status returnStatus = Status.OK;

            try
            {
                returnStatus = MessageToolbox.tibrvMsg_SetSendSubject(this.nativeMessage, 
                    subjectPointer);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(subjectPointer);
            }
        }

        private string GetSendSubject()
        {
            CreateNativeMessage();
            // References are marked so the subject pointer returned below remains readable until
            // it is decoded.
            MessageToolbox.tibrvMsg_MarkReferences(this.nativeMessage);
            IntPtr subjectPointer;
            Status returnStatus = Status.OK;

            returnStatus = MessageToolbox.tibrvMsg_GetSendSubject(this.nativeMessage, 
                out subjectPointer);
            if (returnStatus != Status.OK)
            {
                MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                // A message with no send subject returns null instead of throwing. Any other
                // failure status is raised as an exception.
                if (returnStatus == Status.NotFound)
                    return null;
                else
                    throw new RendezvousException(returnStatus);
            }

                // The subject pointer refers to memory owned by the native message. It is decoded
                // into a managed string here, after MarkReferences and before ClearReferences.
                // Every exit path, including the NotFound return, calls ClearReferences, so the
                // mark/clear pair stays balanced.
                String sendSubject = Environment.DecodeString(subjectPointer,
                OsHelper.StringLen(subjectPointer));
            MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
            GC.KeepAlive(this);
            return sendSubject;
        }

        private void SetReplySubject(string subject)
        {
            CreateNativeMessage();

            // The reply subject is encoded and released the same way as the send subject.
            IntPtr subjectPointer = Environment.EncodeString(subject);
            Status returnStatus = Status.OK;

            try
            {
                returnStatus = MessageToolbox.tibrvMsg_SetReplySubject(this.nativeMessage, 
                    subjectPointer);
                GC.KeepAlive(this);
                if (returnStatus != Status.OK)
                {
                    throw new RendezvousException(returnStatus);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(subjectPointer);
            }
        }

        private string GetReplySubject()
        {
            CreateNativeMessage();
            // This uses the same mark/read/clear sequence as GetSendSubject.
            MessageToolbox.tibrvMsg_MarkReferences(this.nativeMessage);
            IntPtr subjectPointer;
            Status returnStatus = Status.OK;

            returnStatus = MessageToolbox.tibrvMsg_GetReplySubject(this.nativeMessage, 
                out subjectPointer);
            if (returnStatus != Status.OK)
            {
                MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
                // A missing reply subject yields null, and other failures throw.
                if (returnStatus == Status.NotFound)
                    return null;
                else
                    throw new RendezvousException(returnStatus);
            }

            // The subject text is copied into a managed string before ClearReferences runs,
            // because the pointer refers to memory held by the native message. Every path out of
            // the method clears the references once.
            String replySubject = Environment.DecodeString(subjectPointer,
                OsHelper.StringLen(subjectPointer));
            MessageToolbox.tibrvMsg_ClearReferences(this.nativeMessage);
            GC.KeepAlive(this);
            return replySubject;
        }

        /// <summary>
        /// Stores an arbitrary object returned unchanged by GetSource. This class never reads it
        /// otherwise.
        /// </summary>
        internal void setSource(object source)
        {
            this.source = source;
        }

        /// <summary>
        /// Gets the source for this message.
        /// </summary>
        /// <returns></returns>
        public object GetSource()
        {
            return source;
        }
    }
}
