/*
 * Wraps one field of a native message in a managed object that holds its name, numeric ID, type
 * code and decoded value, with MessageFieldToolbox supplying the three native lookup calls. Values
 * come in by two paths: the public constructors record a managed value and its type code, and the
 * internal lookup constructor finds a field in a parent message by name or ID, by index, or by
 * instance, then turns the native value union into a managed object chosen by the field's type. On
 * that lookup path, references on the parent's native message are marked first and cleared before
 * each explicit return or throw. The implicit operators cast the stored value back to a concrete
 * type. Custom types go through adapters registered on Message, found by type ID when decoding and
 * by runtime type when building.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Xml;
using System.Security;

namespace TIBCO.Rendezvous {
//
// MessageFieldToolbox
//
internal sealed class MessageFieldToolbox {
    /// <summary>
    /// Each entry point fills an out descriptor and returns a Status that the caller checks.
    /// SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on every call.
    /// </summary>
    [DllImport("tibrv", CallingConvention=CallingConvention.Cdecl)][SuppressUnmanagedCodeSecurity]
    public extern static Status tibrvMsg_GetFieldEx(IntPtr nativeMessage, IntPtr fieldName, out NativeMessageField nativeMessageField, ushort fieldId);
    /// <summary>
    /// Reads a field by position; the caller reaches this only after fieldIndex has been checked
    /// against the -1 marker, and casts it to uint.
    /// </summary>
    [DllImport("tibrv", CallingConvention=CallingConvention.Cdecl)][SuppressUnmanagedCodeSecurity]
    public extern static Status tibrvMsg_GetFieldByIndex(IntPtr nativeMessage, out NativeMessageField nativeMessageField, uint fieldIndex);
    /// <summary>
    /// Reads a given instance of a named field; the caller passes only instance numbers other than
    /// the 0 marker.
    /// </summary>
    [DllImport("tibrv", CallingConvention=CallingConvention.Cdecl)][SuppressUnmanagedCodeSecurity]
    public extern static Status tibrvMsg_GetFieldInstance(IntPtr nativeMessage, IntPtr fieldName, out NativeMessageField nativeMessageField, uint instanceNumber);
}
/// <summary>
///   Models a Rendezvous message field.
/// </summary>
public class MessageField {

//
// Constructors
//    
    /// <summary>Creates a message field of the specified type.</summary>
    /// <param name='fieldName'>the name of the message field</param>
    /// <param name='fieldValue'>the value of the message field</param>
    /// <param name='nativeDataType'>the NativeDataType of the message field</param>
    /// <param name='fieldId'>the field ID of the message field</param>
    internal MessageField(string fieldName, object fieldValue, NativeDataType nativeDataType, ushort fieldId)
    {
        // Records the managed value without reading native memory; size and count stay zero here.
        name = fieldName;
        // size must be set only when adding message to the object
        data = fieldValue;
        id = fieldId;
        // The NativeDataType code is kept as a byte, the same field that the custom-type
        // constructor fills with an adapter's TypeID.
        type = (byte)nativeDataType;
        fieldIndex = NoSpecificIndex;
        instanceNumber = NoSpecificInstance;
    }

    /// <summary>
    /// Creates a <c>MessageField</c> from a native <c>MessageField</c>.
    /// </summary>
    internal unsafe MessageField(Message parent, string fieldName, ushort fieldId, long fieldIndex, uint instanceNumber) {

        // Every explicit return or throw below calls ClearReferences before it leaves, matching
        // this call; a new exit path has to do the same.
        MessageToolbox.tibrvMsg_MarkReferences(parent.nativeMessage);
        
        NativeMessageField nativeField = MessageField.stEmptyNativeMessageField;
        
        // The mode follows which selectors differ from their markers. With index -1 and instance 0
        // the name/ID lookup runs for any name and ID. An index alone (ID 0, instance 0) reads by
        // position, and an instance alone (ID 0, index -1) reads by instance. Any other mix goes
        // to InvalidArgument: ID 5 with index 3 and instance 0 fails the first branch on the
        // index, the next two on the ID, and lands in the else.
        if((fieldName != null || fieldId != NoSpecificId || (fieldName == null && fieldId == NoSpecificId)) && fieldIndex == NoSpecificIndex && instanceNumber == NoSpecificInstance) {
            
            // The encoded name is unmanaged memory; the finally releases it with FreeCoTaskMem
            // even when the native call fails and the exception is thrown.
            IntPtr encodedFieldName = Environment.EncodeString(fieldName);
        
            Status status = Status.OK;


            try {
                if((status = MessageFieldToolbox.tibrvMsg_GetFieldEx(parent.nativeMessage, encodedFieldName, out nativeField, fieldId)) != Status.OK) {
                    MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                    // A missing field is not an error: the constructor returns with default state
                    // (null Name and Value, zero ID, size, count and type), so callers see a null
                    // Value instead of an exception.
                    if(status == Status.NotFound) {
                        return;
                    }
                    throw new RendezvousException(status);
                }
            }
            finally {
                Marshal.FreeCoTaskMem(encodedFieldName);
            }
        }
        else if(fieldId == NoSpecificId && fieldIndex != NoSpecificIndex && instanceNumber == NoSpecificInstance) {
            
            Status status = Status.OK;
            // Only the index is passed on this path, so a name given with an index is ignored and
            // no string is encoded.
            if((status = MessageFieldToolbox.tibrvMsg_GetFieldByIndex(parent.nativeMessage, out nativeField, (uint)fieldIndex)) != Status.OK) {
                MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                if(status == Status.NotFound) {
                    return;
                }
                throw new RendezvousException(status);
            }
        }
        else if(fieldId == NoSpecificId && fieldIndex == NoSpecificIndex && instanceNumber != NoSpecificInstance) {
            
            // This path uses the name but never the ID, because the condition above requires the
            // ID to be NoSpecificId.
            IntPtr encodedFieldName = Environment.EncodeString(fieldName);


            Status status = Status.OK;
            try {
                if((status = MessageFieldToolbox.tibrvMsg_GetFieldInstance(parent.nativeMessage, encodedFieldName, out nativeField, instanceNumber)) != Status.OK) {
                    MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                    if(status == Status.NotFound) {
                        return;
                    }
                    throw new RendezvousException(status);
                }
            }
            finally {
                Marshal.FreeCoTaskMem(encodedFieldName);
            }
        }
        else {
            // Reached when an ID comes with an index or instance, or when an index and an instance
            // are both set.
            MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
            throw new RendezvousException(Status.InvalidArgument);
        }
        
        // Name is read back from the native field rather than from the argument, so lookups by ID
        // or index still fill it. Its length is measured with OsHelper.StringLen.
        name            = Environment.DecodeString(nativeField.name, OsHelper.StringLen(nativeField.name));
        size            = nativeField.size;
        count           = nativeField.count;
        // The switch picks the managed form of Value. Type codes that match no built-in case and
        // fall outside the custom range end in InvalidType.
        NativeDataType fieldType = (NativeDataType)nativeField.type;
        switch(fieldType) {
        
            case NativeDataType.Message: {

                
                Status status = Status.OK;
                IntPtr fieldMessageBytes;
                // The embedded message is turned into its byte form, and CreateFromBytes builds a
                // new native message from those bytes, which is wrapped in a new Message object.
                if((status = MessageToolbox.tibrvMsg_GetAsBytes(nativeField.data.messageData, out fieldMessageBytes)) != Status.OK) {
                    MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                    throw new RendezvousException(status);
                }
            

                IntPtr fieldNativeMessage;
                if((status = MessageToolbox.tibrvMsg_CreateFromBytes(out fieldNativeMessage, fieldMessageBytes)) != Status.OK) {
                    MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                    throw new RendezvousException(status);
                }
                data = new Message(fieldNativeMessage);
                break;
            }
                
            case NativeDataType.DateTime: {
                
                
                NativeDateTime nativeDateTime = nativeField.data.dateTimeData;
                
                // First convert and separate the associated system.DateTime for local (beginning of time) and ticks since then.
                long fieldBaseTicks = new DateTime(1970, 1, 1).Ticks;
                // secData adds seconds at 10,000,000 ticks each, and nsecData is cut to 100-ns
                // ticks by integer division. Example: secData 86400 and nsecData 250 add
                // 864,000,000,000 + 2 ticks, giving 1970-01-02 00:00:00.0000002; the last 50 ns
                // are dropped. The result's Kind is Unspecified.
                data = new DateTime(fieldBaseTicks + nativeDateTime.secData * 10000000 + (nativeDateTime.nsecData / 100));
                
                break;
            }
                
            case NativeDataType.Opaque: {
            
            
                byte[] bytesData = new byte[nativeField.size];
                // All size bytes are copied. A size of 0 yields an empty array without a copy,
                // since Marshal.Copy refuses the zero pointer that an empty value comes with.
                if (nativeField.size > 0)
                    Marshal.Copy(nativeField.data.opaqueData, bytesData, 0, (int)nativeField.size);
                // We do not subtract 1 from size here because Opaque field can exist with 0 bytes - passed in as IntPtr.Zero.
                Opaque opaqueData = new Opaque();
                // The copied bytes are handed to an Opaque wrapper, so Value is an Opaque rather
                // than a byte[]; Array_U8 yields the plain byte[].
                opaqueData.Value = bytesData;
                data = opaqueData;
                break;
            }
            
            // Example: "abc" arrives with size 4, and 3 bytes are decoded, so the terminator never
            // reaches the managed string.
            case NativeDataType.String: {
                
                
                // The native size in this case is one more than the actual field (considering a \0)!
                data = Environment.DecodeString(nativeField.data.opaqueData, (nativeField.size - 1));
                
                break;
            }
                
            case NativeDataType.Bool: {
                
                
                // Only a stored value of exactly 1 yields true; every other value, 2 included,
                // yields false.
                data = nativeField.data.boolData == 1;
                break;
            }
                
            case NativeDataType.I8: {
                
                
                // Each scalar case boxes the union member as it is, so Value's runtime type
                // follows the field type exactly (a boxed sbyte for I8), which decides which
                // implicit operator can unbox it.
                data = nativeField.data.i8Data;
                break;
            }
                
            case NativeDataType.U8: {
                
                
                data = nativeField.data.u8Data;
                break;
            }
        
            case NativeDataType.I16: {
                
                
                data = nativeField.data.i16Data;
                break;
            }
        
            case NativeDataType.U16: {
                
                
                data = nativeField.data.u16Data;
                break;
            }
            
            case NativeDataType.I32: {
                
                
                data = nativeField.data.i32Data;
                break;
            }
            
            case NativeDataType.U32: {
                
                
                data = nativeField.data.u32Data;
                break;
            }
                
            case NativeDataType.I64: {
                
                
                data = nativeField.data.i64Data;
                break;
            }
        
            case NativeDataType.U64: {
                
                
                data = nativeField.data.u64Data;
                break;
            }
                
            case NativeDataType.F32: {
                
                
                data = nativeField.data.f32Data;
                break;
            }
                
            case NativeDataType.F64: {
                
                
                data = nativeField.data.f64Data;
                break;
            }
            
            case NativeDataType.IPPort16: {
                
                
                IPPort ipportData = new IPPort();
            
                
                // The 16-bit value goes into the IPPort wrapper unchanged, with no byte-order
                // conversion in this code.
                ipportData.Value = nativeField.data.ipport16Data;
                    
                data = ipportData;
                    
                break;
            }
        
            case NativeDataType.IPAddr32: {
                
                
                // The 32-bit value is passed to the IPAddress(long) constructor as it is, with no
                // byte-order change here.
                data = new IPAddress(nativeField.data.ipaddr32Data);
                
                break;
            }
            
            case NativeDataType.Array_I8: {
                
                
                sbyte[] fieldData = new sbyte[nativeField.count];
            
            
                unsafe {
                    // Marshal.Copy has no overloads for sbyte, ushort, uint or ulong arrays, so
                    // these cases read count elements one by one through a typed pointer.
                    sbyte* nativeData = (sbyte*)nativeField.data.arrayData;
                    for(int i = 0; i < nativeField.count; ++i) {
                        fieldData[i] = nativeData[i];
                    }
                }
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_U8: {
                
                
                byte[] fieldData = new byte[nativeField.count];
                // Marshal.Copy takes an element count, not a byte count, so count is passed
                // directly: 4 shorts copy 8 bytes.
                Marshal.Copy(nativeField.data.arrayData, fieldData, 0, (int)nativeField.count);
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_I16: {
                
                
                short[] fieldData = new short[nativeField.count];
                Marshal.Copy(nativeField.data.arrayData, fieldData, 0, (int)nativeField.count);
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_U16: {
                
                
                ushort[] fieldData = new ushort[nativeField.count];
            
                unsafe {
                    // Same per-element copy as Array_I8, reading count 2-byte elements.
                    ushort* nativeData = (ushort*)nativeField.data.arrayData;
                    for(int i = 0; i < nativeField.count; ++i) {
                        fieldData[i] = nativeData[i];
                    }
                }
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_I32: {
                
                
                int[] fieldData = new int[nativeField.count];
                    
                Marshal.Copy(nativeField.data.arrayData, fieldData, 0, (int)nativeField.count);
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_U32: {
                
                
                uint[] fieldData = new uint[nativeField.count];
            
                unsafe {
                    // Reads count 4-byte elements through a uint pointer, for the reason given at
                    // Array_I8.
                    uint* nativeData = (uint*)nativeField.data.arrayData;
                    for(int i = 0; i < nativeField.count; ++i) {
                        fieldData[i] = nativeData[i];
                    }
                }
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_I64: {
                
                
                long[] fieldData = new long[nativeField.count];
                Marshal.Copy(nativeField.data.arrayData, fieldData, 0, (int)nativeField.count);
                
                data = fieldData;
                break;
            }
        
            case NativeDataType.Array_U64: {
                
                
                ulong[] fieldData = new ulong[nativeField.count];
            
            
                unsafe {
                    // Reads count 8-byte elements through a ulong pointer, for the same reason.
                    ulong* nativeData = (ulong*)nativeField.data.arrayData;
                    for(int i = 0; i < nativeField.count; ++i) {
                        fieldData[i] = nativeData[i];
                    }
                }
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_F32: {
                
                
                float[] fieldData = new float[nativeField.count];
                Marshal.Copy(nativeField.data.arrayData, fieldData, 0, (int)nativeField.count);
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_F64: {
                
                
                double[] fieldData = new double[nativeField.count];
                Marshal.Copy(nativeField.data.arrayData, fieldData, 0, (int)nativeField.count);
                
                data = fieldData;
                break;
            }
                
            
            case NativeDataType.Array_String: {
                
                
                string[] fieldData = new string[nativeField.count];
                
                unsafe {
                    // The array holds one pointer per string; each is decoded on its own, with a
                    // length from StringLen, so strings of different lengths sit side by side.
                    IntPtr* nativeFieldData = (IntPtr*)nativeField.data.arrayData;
                    for(int i = 0; i < nativeField.count; ++i) {
                        fieldData[i] = Environment.DecodeString(nativeFieldData[i], OsHelper.StringLen(nativeFieldData[i]));
                    }
                }
                    
                data = fieldData;
                break;
            }
            
            case NativeDataType.Array_Message: {
                
                // Each element is a native message pointer that is rebuilt the way the single
                // Message case is. A failure at element i clears references and throws, so no
                // partial array is stored in Value.
                Message[] fieldData = new Message[nativeField.count];
                
                unsafe {
                    
                    Status status = Status.OK;
                    
                    IntPtr fieldMessageBytes = IntPtr.Zero;
                    
                    IntPtr fieldNativeMessage = IntPtr.Zero;
                    
                    IntPtr* nativeFieldData = (IntPtr*)nativeField.data.arrayData;
                    for(int i = 0; i < nativeField.count; ++i) {
                        if((status = MessageToolbox.tibrvMsg_GetAsBytes(nativeFieldData[i], out fieldMessageBytes)) != Status.OK) {
                            MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                            throw new RendezvousException(status);
                        }
                        if((status = MessageToolbox.tibrvMsg_CreateFromBytes(out fieldNativeMessage, fieldMessageBytes)) != Status.OK) {
                            MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                            throw new RendezvousException(status);
                        }
                        fieldData[i] = new Message(fieldNativeMessage);
                    }
                }
                
                data = fieldData;
                break;
            }
            
            case NativeDataType.XMLDoc: {
            
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external resources, such as a DTD, that
                // the document text names.
                xmlDoc.XmlResolver = null;
                // The document text is decoded from size bytes, and a parse failure surfaces as an
                // XmlException once the parent's references are cleared.
                try {
                    // Unlike the String case, the full size is decoded here, with no one
                    // subtracted.
                    xmlDoc.LoadXml(Environment.DecodeString(nativeField.data.arrayData, nativeField.size));
                }
                catch(XmlException) {
                    MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                    throw;
                }
                data = xmlDoc;
                break;
            }
            
            default: {
                // Type codes in the custom range are decoded by a registered adapter. Any other
                // code not handled above ends in InvalidType.
                if(nativeField.type >= Message.MinimumCustomDataTypeID && nativeField.type <= Message.MaximumCustomDataTypeID) {
                    // The adapter table is indexed by the numeric type code. A missing entry, or
                    // one that is not an ICustomDataTypeAdapter, leaves adapter null.
                    ICustomDataTypeAdapter adapter = Message.CustomDataTypeAdaptersByTypeID[nativeField.type] as ICustomDataTypeAdapter;
                    if(adapter == null) {
                        MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                        throw new RendezvousException(Status.InvalidType);
                    }
                    // size raw bytes go to the adapter's Decode; a null result counts as a failed
                    // decode and raises InvalidType.
                    byte[] bytesData = new byte[nativeField.size];
                    Marshal.Copy(nativeField.data.opaqueData, bytesData, 0, (int)nativeField.size);
                    data = adapter.Decode(bytesData);
                    if(data == null) {
                        MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                        throw new RendezvousException(Status.InvalidType);
                    }
                    break;
                }            
                
                MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
                throw new RendezvousException(Status.InvalidType);
            }
        }
        
        // These fields are set only after a successful decode. fieldIndex and instanceNumber keep
        // the selectors the caller passed, not values read from the native field.
        id              = nativeField.id; 
        type            = nativeField.type;
        this.fieldIndex = fieldIndex;
        this.instanceNumber = instanceNumber;
        
        // Runs only after the switch, because every case above still reads through nativeField's
        // pointers.
        MessageToolbox.tibrvMsg_ClearReferences(parent.nativeMessage);
        // Keeps parent reachable until here, so the garbage collector cannot collect it while
        // parent.nativeMessage is still passed to the native calls above.
        GC.KeepAlive(parent);
        
    } // End of Constructor MessageField

//
// Constants
//
	public const ushort NoSpecificId        = 0;
	/// <summary>
	/// -1 marks no index because the index branch treats every other value, 0 included, as a
	/// position to read.
	/// </summary>
	public const long	 NoSpecificIndex	   = -1;
	/// <summary>
	/// Since 0 marks no instance, an instance lookup needs a number of at least 1. An ID of 0
	/// likewise means no ID.
	/// </summary>
	public const uint   NoSpecificInstance  = 0;
//
// Fields
//
	internal string name;
	/// <summary>
	/// Filled from the native field on lookup and zero for fields built by the public constructors.
	/// </summary>
	internal uint	 size;
	/// <summary>
	/// Element count for array types, copied from the native field; the array cases size their
	/// managed arrays from it.
	/// </summary>
	internal uint	 count;
	internal object data;
	internal ushort id;
	/// <summary>
	/// Holds either a NativeDataType code or a custom adapter's TypeID.
	/// </summary>
	internal byte	 type;
	/// <summary>
	/// Selectors used for the lookup; fields built by hand carry the NoSpecificIndex and
	/// NoSpecificInstance markers.
	/// </summary>
	internal long	 fieldIndex;
	internal uint	 instanceNumber;
//
// Properties
//
	public string Name {
		get {
            return name;
        }
	}
	
	/// <summary>
	/// The decoded object whose runtime type follows the switch in the lookup constructor; it is
	/// null when the lookup found no field.
	/// </summary>
	public object Value {
		get {
            return data;
        }

	}
	
	public ushort ID {
		get {
            return id;
        }
	}
//
// Public constructors
// 
	public MessageField(string fieldName, Message fieldValue) : this(fieldName, fieldValue, NativeDataType.Message, NoSpecificId) {
    }
	
	/// <summary>
	/// Each typed overload forwards to the internal constructor with the matching NativeDataType,
	/// and the forms without an ID pass NoSpecificId. C# overload resolution picks the type, so
	/// passing the literal 5 chooses the int overload and records I32, not I64.
	/// </summary>
	public MessageField(string fieldName, Message fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Message, fieldId) {
    }
	
	public MessageField(string fieldName, DateTime fieldValue) : this(fieldName, fieldValue, NativeDataType.DateTime, NoSpecificId) {
    }
	
	public MessageField(string fieldName, DateTime fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.DateTime, fieldId) {
    }
	
	public MessageField(string fieldName, Opaque fieldValue) : this(fieldName, fieldValue, NativeDataType.Opaque, NoSpecificId) {
    }
	
	public MessageField(string fieldName, Opaque fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Opaque, fieldId) {
    }
	
	public MessageField(string fieldName, string fieldValue) : this(fieldName, fieldValue, NativeDataType.String, NoSpecificId) {
    }
	
	public MessageField(string fieldName, string fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.String, fieldId) {
    }
	
	public MessageField(string fieldName, bool fieldValue) : this(fieldName, fieldValue, NativeDataType.Bool, NoSpecificId) {
    }
	
	public MessageField(string fieldName, bool fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Bool, fieldId) {
    }
	
	public MessageField(string fieldName, sbyte fieldValue) : this(fieldName, fieldValue, NativeDataType.I8, NoSpecificId) {
    }
	
	public MessageField(string fieldName, sbyte fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.I8, fieldId) {
    }
	
	public MessageField(string fieldName, byte fieldValue) : this(fieldName, fieldValue, NativeDataType.U8, NoSpecificId) {
    }
	
	public MessageField(string fieldName, byte fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.U8, fieldId) {
    }
	
	public MessageField(string fieldName, short fieldValue) : this(fieldName, fieldValue, NativeDataType.I16, NoSpecificId) {
    }
	
	public MessageField(string fieldName, short fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.I16, fieldId) {
    }
	
	public MessageField(string fieldName, ushort fieldValue) : this(fieldName, fieldValue, NativeDataType.U16, NoSpecificId) {
    }
	
	public MessageField(string fieldName, ushort fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.U16, fieldId) {
    }
	
	public MessageField(string fieldName, int fieldValue) : this(fieldName, fieldValue, NativeDataType.I32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, int fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.I32, fieldId) {
    }
	
	public MessageField(string fieldName, uint fieldValue) : this(fieldName, fieldValue, NativeDataType.U32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, uint fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.U32, fieldId) {
    }
	
	public MessageField(string fieldName, long fieldValue) : this(fieldName, fieldValue, NativeDataType.I64, NoSpecificId) {
    }
	
	public MessageField(string fieldName, long fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.I64, fieldId) {
    }
	
	public MessageField(string fieldName, ulong fieldValue) : this(fieldName, fieldValue, NativeDataType.U64, NoSpecificId) {
    }
	
	public MessageField(string fieldName, ulong fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.U64, fieldId) {
    }
	
	public MessageField(string fieldName, float fieldValue) : this(fieldName, fieldValue, NativeDataType.F32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, float fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.F32, fieldId) {
    }
	
	public MessageField(string fieldName, double fieldValue) : this(fieldName, fieldValue, NativeDataType.F64, NoSpecificId) {
    }
	
	public MessageField(string fieldName, double fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.F64, fieldId) {
    }
	
	public MessageField(string fieldName, IPPort fieldValue) : this(fieldName, fieldValue, NativeDataType.IPPort16, NoSpecificId) {
    }
	
	public MessageField(string fieldName, IPPort fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.IPPort16, fieldId) {
    }
	
	public MessageField(string fieldName, IPAddress fieldValue) : this(fieldName, fieldValue, NativeDataType.IPAddr32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, IPAddress fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.IPAddr32, fieldId) {
    }
	
	public MessageField(string fieldName, sbyte[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_I8, NoSpecificId) {
    }
	
	public MessageField(string fieldName, sbyte[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_I8, fieldId) {
    }
	
	/// <summary>
	/// A byte[] maps to Array_U8, while an Opaque value maps to the separate Opaque type, even
	/// though both carry bytes.
	/// </summary>
	public MessageField(string fieldName, byte[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_U8, NoSpecificId) {
    }
	
	public MessageField(string fieldName, byte[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_U8, fieldId) {
    }
	
	public MessageField(string fieldName, short[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_I16, NoSpecificId) {
    }
	
	public MessageField(string fieldName, short[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_I16, fieldId) {
    }
	
	public MessageField(string fieldName, ushort[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_U16, NoSpecificId) {
    }
	
	public MessageField(string fieldName, ushort[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_U16, fieldId) {
    }
	
	public MessageField(string fieldName, int[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_I32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, int[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_I32, fieldId) {
    }
	
	public MessageField(string fieldName, uint[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_U32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, uint[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_U32, fieldId) {
    }
	
	public MessageField(string fieldName, long[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_I64, NoSpecificId) {
    }
	
	public MessageField(string fieldName, long[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_I64, fieldId) {
    }
	
	public MessageField(string fieldName, ulong[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_U64, NoSpecificId) {
    }
	
	public MessageField(string fieldName, ulong[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_U64, fieldId) {
    }
	
	public MessageField(string fieldName, float[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_F32, NoSpecificId) {
    }
	
	public MessageField(string fieldName, float[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_F32, fieldId) {
    }
	
	public MessageField(string fieldName, double[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_F64, NoSpecificId) {
    }
	
	public MessageField(string fieldName, double[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_F64, fieldId) {
    }
	
	public MessageField(string fieldName, string[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_String, NoSpecificId) {
    }
	
	public MessageField(string fieldName, string[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_String, fieldId) {
    }
	
	public MessageField(string fieldName, Message[] fieldValue) : this(fieldName, fieldValue, NativeDataType.Array_Message, NoSpecificId) {
    }
	
	public MessageField(string fieldName, Message[] fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.Array_Message, fieldId) {
    }
	
	public MessageField(string fieldName, XmlDocument fieldValue) : this(fieldName, fieldValue, NativeDataType.XMLDoc, NoSpecificId) {
    }
	
	public MessageField(string fieldName, XmlDocument fieldValue, ushort fieldId) : this(fieldName, fieldValue, NativeDataType.XMLDoc, fieldId) {
    }
	
	public MessageField(string fieldName, ICustomDataType fieldValue) : this(fieldName, fieldValue, NoSpecificId) {
    }
	
	/// <summary>
	/// The adapter is found by the value's runtime type; a null fieldValue throws
	/// NullReferenceException at GetType before any lookup.
	/// </summary>
	public MessageField(string fieldName, ICustomDataType fieldValue, ushort fieldId) {
		// If the lookup yields nothing usable as an adapter, the constructor throws InvalidType
		// and no field is built.
		ICustomDataTypeAdapter adapter = Message.CustomDataTypeAdaptersByType[fieldValue.GetType()] as ICustomDataTypeAdapter;
		if(adapter == null) {
			throw new RendezvousException(Status.InvalidType);
		}
		name			= fieldName;
		// The custom object itself is stored, not its encoded bytes, and type takes the adapter's
		// TypeID.
		data			= fieldValue;
		id				= fieldId;
		type			= adapter.TypeID;
		fieldIndex		= NoSpecificIndex;
		instanceNumber	= NoSpecificInstance;
    }
//
// Operator overloading
//
	public static implicit operator Message(MessageField messageField) {
		// Each operator casts the stored object. Value-type targets unbox, which needs the exact
		// boxed type: a field holding a boxed int throws InvalidCastException when converted to
		// long. A null Value throws NullReferenceException for value-type targets and gives null
		// for reference-type targets.
		return (Message)messageField.data;
	}
	
	public static implicit operator DateTime(MessageField messageField) {
		return (DateTime)messageField.data;
	}
	
	public static implicit operator Opaque(MessageField messageField) {
		return (Opaque)messageField.data;
	}
	
	public static implicit operator string(MessageField messageField) {
		return (string)messageField.data;
	}
	
	public static implicit operator bool(MessageField messageField) {
		return (bool)messageField.data;
	}
	
	public static implicit operator sbyte(MessageField messageField) {
		return (sbyte)messageField.data;
	}
	
	public static implicit operator byte(MessageField messageField) {
		return (byte)messageField.data;
	}
	
	public static implicit operator short(MessageField messageField) {
		return (short)messageField.data;
	}
	
	public static implicit operator ushort(MessageField messageField) {
		return (ushort)messageField.data;
	}
	
	public static implicit operator int(MessageField messageField) {
		// An I32 field converts here; a U32 or I16 field throws InvalidCastException instead of
		// widening.
		return (int)messageField.data;
	}
	
	public static implicit operator uint(MessageField messageField) {
		return (uint)messageField.data;
	}
	
	public static implicit operator long(MessageField messageField) {
		return (long)messageField.data;
	}
	
	public static implicit operator ulong(MessageField messageField) {
		return (ulong)messageField.data;
	}
	
	public static implicit operator float(MessageField messageField) {
		return (float)messageField.data;
	}
	
	public static implicit operator double(MessageField messageField) {
		return (double)messageField.data;
	}
	
	public static implicit operator IPPort(MessageField messageField) {
		return (IPPort)messageField.data;
	}
	
	public static implicit operator IPAddress(MessageField messageField) {
		return (IPAddress)messageField.data;
	}
	
	public static implicit operator sbyte[](MessageField messageField) {
		return (sbyte[])messageField.data;
	}
	
	public static implicit operator byte[](MessageField messageField) {
		// An Opaque field fails here with InvalidCastException; it converts only through the
		// Opaque operator.
		return (byte[])messageField.data;
	}
	
	public static implicit operator short[](MessageField messageField) {
		return (short[])messageField.data;
	}
	
	public static implicit operator ushort[](MessageField messageField) {
		return (ushort[])messageField.data;
	}
	
	public static implicit operator int[](MessageField messageField) {
		return (int[])messageField.data;
	}
	
	public static implicit operator uint[](MessageField messageField) {
		return (uint[])messageField.data;
	}
	
	public static implicit operator long[](MessageField messageField) {
		return (long[])messageField.data;
	}
	
	public static implicit operator ulong[](MessageField messageField) {
		return (ulong[])messageField.data;
	}
	
	public static implicit operator float[](MessageField messageField) {
		return (float[])messageField.data;
	}
	
	public static implicit operator double[](MessageField messageField) {
		return (double[])messageField.data;
	}
	
	public static implicit operator string[](MessageField messageField) {
		return (string[])messageField.data;
	}
	
	public static implicit operator Message[](MessageField messageField) {
		return (Message[])messageField.data;
	}
	
	public static implicit operator XmlDocument(MessageField messageField) {
		return (XmlDocument)messageField.data;
	}
	
	/// <summary>
	/// The lookup constructor copies this template into its local nativeField before calling the
	/// native lookup.
	/// </summary>
	internal static NativeMessageField stEmptyNativeMessageField;
	       
	/// <summary>
	/// Sets every pointer member to IntPtr.Zero and every numeric member to zero, once, before
	/// MessageField is first used.
	/// </summary>
	static MessageField() {
        stEmptyNativeMessageField.name = IntPtr.Zero;
        stEmptyNativeMessageField.size = 0;
        stEmptyNativeMessageField.count = 0;
        stEmptyNativeMessageField.data.messageData = IntPtr.Zero;
        stEmptyNativeMessageField.data.stringData = IntPtr.Zero;
        stEmptyNativeMessageField.data.opaqueData = IntPtr.Zero;
        stEmptyNativeMessageField.data.arrayData = IntPtr.Zero;
        stEmptyNativeMessageField.data.boolData = 0;
        stEmptyNativeMessageField.data.i8Data = 0;
        stEmptyNativeMessageField.data.u8Data = 0;
        stEmptyNativeMessageField.data.i16Data = 0;
        stEmptyNativeMessageField.data.u16Data = 0;
        stEmptyNativeMessageField.data.i32Data = 0;
        stEmptyNativeMessageField.data.u32Data = 0;
        stEmptyNativeMessageField.data.i64Data = 0;
        stEmptyNativeMessageField.data.u64Data = 0;
        stEmptyNativeMessageField.data.f32Data = 0;
        stEmptyNativeMessageField.data.f64Data = 0;
        stEmptyNativeMessageField.data.ipport16Data = 0;
        stEmptyNativeMessageField.data.ipaddr32Data = 0;
        stEmptyNativeMessageField.data.dateTimeData.secData = 0;
        stEmptyNativeMessageField.data.dateTimeData.nsecData = 0;
        stEmptyNativeMessageField.id = 0;
        stEmptyNativeMessageField.type = 0;
    }
} // End of class MessageField
} // End of namespace TIBCO.Rendezvous
