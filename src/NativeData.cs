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
		/// All fields share offset 0, so the field read must match the field's type code; a larger
		/// member can hold leftover bytes from another.
		/// </summary>
		[FieldOffset(0)]
		public IntPtr messageData;
		[FieldOffset(0)]
		public IntPtr stringData;
		[FieldOffset(0)]
		public IntPtr opaqueData;
		[FieldOffset(0)]
		public IntPtr arrayData;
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
		/// At offset 0 this 16-byte struct sets the union size to 16 bytes, which is larger than
		/// any other member.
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
		/// The type codes are compared with the byte type field of NativeMessageField, so the
		/// values must match the native codes exactly.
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
		I8Array = 34,
		U8Array = 35,
		I16Array = 36,
		U16Array = 37,
		I32Array = 38,
		U32Array = 39,
		I64Array = 40,
		U64Array = 41,
		F32Array = 44,
		F64Array = 45,
		Xml = 47,
		StringArray = 48,
		MsgArray = 49,
	}

	/// <summary>
	/// Native date and time value.
	/// </summary>
	internal struct NativeDateTime
	{
		/// <summary>
		/// The date and time is seconds plus nanoseconds, with nsecData in the range 0 to
		/// 999999999.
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
		/// Sequential layout with default packing; the order and types of these fields must follow
		/// the native field struct or data and type will be read at the wrong offsets.
		/// </summary>
		public IntPtr name;
		public uint size;
		public uint count;
		public NativeData data;
		public ushort id;
		public byte type;
	}
}
