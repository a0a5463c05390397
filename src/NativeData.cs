/*
 * Describes the native layout of one message field. NativeData overlays every kind of field value
 * in one slot, and NativeDataType gives the type codes that say which overlay is meaningful.
 * NativeValueType repeats those codes as plain byte constants. NativeMessageField combines the
 * name, size, count, value and code of one field, and its type byte chooses which member of its
 * data to read.
 */
using System;
using System.Runtime.InteropServices;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Native union holding the value of a message field.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct NativeData
	{
		/// <summary>
		/// Every member starts at offset zero, so writing one overwrites the others. Only the
		/// member that matches the field's type code holds a meaningful value.
		/// </summary>
		[FieldOffset(0)]
		public IntPtr messageData;
		[FieldOffset(0)]
		public IntPtr stringData;
		[FieldOffset(0)]
		public IntPtr opaqueData;
		[FieldOffset(0)]
		public IntPtr arrayData;
		/// <summary>
		/// Booleans are stored as a 32-bit int, not as a one-byte bool.
		/// </summary>
		[FieldOffset(0)]
		public int boolData;
		[FieldOffset(0)]
		public sbyte i8Data;
		[FieldOffset(0)]
		public byte u8Data;
		[FieldOffset(0)]
		public short i16Data;
		[FieldOffset(0)]
		public ushort u16Data;
		[FieldOffset(0)]
		public int i32Data;
		[FieldOffset(0)]
		public uint u32Data;
		[FieldOffset(0)]
		public long i64Data;
		[FieldOffset(0)]
		public ulong u64Data;
		[FieldOffset(0)]
		public float f32Data;
		[FieldOffset(0)]
		public double f64Data;
		[FieldOffset(0)]
		public ushort ipport16Data;
		[FieldOffset(0)]
		public uint ipaddr32Data;
		/// <summary>
		/// This member is a long plus a uint, the largest in the union, so it sets the size of
		/// NativeData.
		/// </summary>
		[FieldOffset(0)]
		public NativeDateTime dateTimeData;
	}

	/// <summary>
	/// Native type codes of message fields.
	/// </summary>
	internal enum NativeDataType : byte
	{
		/// <summary>
		/// The codes have gaps, and the byte values must equal the native library's codes because
		/// they are compared with the type byte of a field.
		/// </summary>
		Message = 1,
		DateTime = 3,
		Opaque = 7,
		String = 8,
		Bool = 9,
		I8 = 14,
		U8 = 15,
		I16 = 16,
		U16 = 17,
		I32 = 18,
		U32 = 19,
		I64 = 20,
		U64 = 21,
		F32 = 24,
		F64 = 25,
		IPPort16 = 26,
		IPAddr32 = 27,
		/// <summary>
		/// Each array code is its scalar code plus 20. For example, I8 14 gives Array_I8 34, and
		/// F64 25 gives Array_F64 45.
		/// </summary>
		Array_I8 = 34,
		Array_U8 = 35,
		Array_I16 = 36,
		Array_U16 = 37,
		Array_I32 = 38,
		Array_U32 = 39,
		Array_I64 = 40,
		Array_U64 = 41,
		Array_F32 = 44,
		Array_F64 = 45,
		XMLDoc = 47,
		Array_String = 48,
		Array_Message = 49,
	}

	/// <summary>
	/// Native type codes as the byte values that Message compares with a field's type.
	/// </summary>
	internal sealed class NativeValueType
	{
		/// <summary>
		/// Const bytes can be used directly as switch labels and compared with the raw type byte
		/// without casting the enum each time.
		/// </summary>
		public const byte message = (byte)NativeDataType.Message;
		public const byte date = (byte)NativeDataType.DateTime;
		public const byte opaque = (byte)NativeDataType.Opaque;
		public const byte text = (byte)NativeDataType.String;
		public const byte boolean = (byte)NativeDataType.Bool;
		public const byte i8 = (byte)NativeDataType.I8;
		public const byte u8 = (byte)NativeDataType.U8;
		public const byte i16 = (byte)NativeDataType.I16;
		public const byte u16 = (byte)NativeDataType.U16;
		public const byte i32 = (byte)NativeDataType.I32;
		public const byte u32 = (byte)NativeDataType.U32;
		public const byte i64 = (byte)NativeDataType.I64;
		public const byte u64 = (byte)NativeDataType.U64;
		public const byte f32 = (byte)NativeDataType.F32;
		public const byte f64 = (byte)NativeDataType.F64;
		public const byte ipPort16 = (byte)NativeDataType.IPPort16;
		public const byte ipAddress32 = (byte)NativeDataType.IPAddr32;
		public const byte i8Array = (byte)NativeDataType.Array_I8;
		public const byte u8Array = (byte)NativeDataType.Array_U8;
		public const byte i16Array = (byte)NativeDataType.Array_I16;
		public const byte u16Array = (byte)NativeDataType.Array_U16;
		public const byte i32Array = (byte)NativeDataType.Array_I32;
		public const byte u32Array = (byte)NativeDataType.Array_U32;
		public const byte i64Array = (byte)NativeDataType.Array_I64;
		public const byte u64Array = (byte)NativeDataType.Array_U64;
		public const byte f32Array = (byte)NativeDataType.Array_F32;
		public const byte f64Array = (byte)NativeDataType.Array_F64;
		public const byte xmlDocument = (byte)NativeDataType.XMLDoc;
		public const byte textArray = (byte)NativeDataType.Array_String;
		public const byte messageArray = (byte)NativeDataType.Array_Message;
	}

	/// <summary>
	/// Native date and time value.
	/// </summary>
	internal struct NativeDateTime
	{
		/// <summary>
		/// Seconds and nanoseconds are held as separate parts.
		/// </summary>
		public long secData;
		public uint nsecData;
	}

	/// <summary>
	/// Native message field.
	/// </summary>
	internal struct NativeMessageField
	{
		/// <summary>
		/// The data member is read according to type. The size and count fields describe the value
		/// as the native side reports it.
		/// </summary>
		public IntPtr name;
		public uint size;
		public uint count;
		public NativeData data;
		public ushort id;
		public byte type;
	}
}
