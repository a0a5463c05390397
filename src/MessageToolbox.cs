/*
 * Declares the managed entry points into the native tibrv library for creating, filling, querying
 * and converting native messages. Every member is a static extern P/Invoke with the Cdecl
 * convention and unmanaged-code security checks suppressed, and each returns a Status value;
 * failures on the native side come back only through that value, not as exceptions. A message
 * exists on the managed side only as an IntPtr handle: a create call writes it through its first
 * parameter, and every later call takes it as its first argument. Field names and string values
 * cross as caller-prepared unmanaged pointers, while numeric arrays are handed over by the
 * marshaler for the length of one call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Holds only static extern declarations and no fields, so it keeps no state between calls and
	/// is used through its type name; all handle and memory bookkeeping stays with the callers.
	/// </summary>
	internal sealed class MessageToolbox
	{
		#region Getter methods

		/// <summary>
		/// Native code writes an address into bytes, and the out IntPtr is copied back as a bare
		/// address, not an array. The caller must copy from it with a length taken elsewhere, since
		/// this declaration returns none; the size out-parameter of tibrvMsg_GetByteSize is the
		/// only size this class exposes.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetAsBytes(IntPtr nativeMessage,
			out IntPtr bytes);

		/// <summary>
		/// Same shape as GetAsBytes in the other direction: bytes is a raw pointer, so the buffer
		/// must sit in unmanaged or pinned memory for the whole call. The new handle arrives
		/// through the out parameter, which C# treats as unassigned until the call returns.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_CreateFromBytes(out IntPtr nativeMessage, 
			IntPtr bytes);

		/// <summary>
		/// The handle is passed by value, so this call cannot clear the caller's IntPtr; the
		/// caller's variable still holds the old address afterwards and the caller has to discard
		/// it.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_Destroy(IntPtr nativeMessage);

		/// <summary>
		/// additionalStorage is a uint, so a C# int must be cast first; an unchecked cast of -1
		/// becomes 4294967295 rather than an error.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_Expand(IntPtr nativeMessage,
			uint additionalStorage);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_Reset(IntPtr nativeMessage);

		/// <summary>
		/// The result is a raw pointer, so turning it into a managed string, and picking the text
		/// encoding for that, is left to the caller.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_ConvertToString(IntPtr nativeMessage,
			out IntPtr messageString);
		#endregion

		#region Setter methods

		/// <summary>
		/// ref passes the address of the caller's struct, so its managed layout must match the
		/// native one field for field, and anything the native side writes into it is visible to
		/// the caller after the call returns.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddField(IntPtr nativeMessage,
			ref NativeMessageField nativeMessageField);

		/// <summary>
		/// Pattern shared by the Add and Update calls that follow: fieldName is an unmanaged
		/// pointer the caller prepares, then the value, then fieldId, a ushort limited to 0 through
		/// 65535. Here the value is another message handle rather than data.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddMsgEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			ushort fieldId);

		/// <summary>
		/// The value is a pointer to memory the caller has already laid out, not a managed
		/// DateTime; no conversion happens in the marshaler.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddDateTimeEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			ushort fieldId);

		/// <summary>
		/// LPArray passes a pointer to the first element only, so elementCount is the sole way the
		/// length reaches native code; a count larger than the array points past its end.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddOpaqueEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] byte[] fieldValue,
			uint elementCount,
			ushort fieldId);

		/// <summary>
		/// fieldValue is an unmanaged pointer, so encoding the text and freeing that memory after
		/// the call are the caller's job.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddStringEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			ushort fieldId);

		/// <summary>
		/// Binds to the same native export as tibrvMsg_AddStringEx through EntryPoint, differing
		/// only in taking byte[] instead of IntPtr. No length parameter exists, so the byte array
		/// must be laid out exactly like the memory the IntPtr overload points to.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", EntryPoint = "tibrvMsg_AddStringEx", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddStringExEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] byte[] fieldValue,
			ushort fieldId);

		/// <summary>
		/// The value crosses as a 32-bit int rather than a managed bool, so the caller chooses
		/// which integer stands for true and false.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddBoolEx(IntPtr nativeMessage,
			IntPtr fieldName,
			int fieldValue,
			ushort fieldId);

		/// <summary>
		/// Each scalar overload fixes the native width through its managed type. Narrowing a wider
		/// value first truncates silently: an unchecked (sbyte)300 arrives as 44.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI8Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			sbyte fieldValue,
			ushort fieldId);

		/// <summary>
		/// byte covers 0 through 255; an unchecked (byte)-1 arrives as 255.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU8Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			byte fieldValue,
			ushort fieldId);

		/// <summary>
		/// short covers -32768 through 32767; larger ints must be cast, and wrap when they are.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI16Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			short fieldValue,
			ushort fieldId);

		/// <summary>
		/// fieldValue and fieldId are both ushort here, so swapping the two arguments compiles
		/// without warning and stores the wrong value under the wrong id.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU16Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			ushort fieldValue,
			ushort fieldId);

		/// <summary>
		/// Uses the same managed int as tibrvMsg_AddBoolEx, so only the entry point decides whether
		/// the field is stored as a number or a boolean.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			int fieldValue,
			ushort fieldId);

		/// <summary>
		/// uint is also the type of the IPAddr32 value and of elementCount, so the compiler cannot
		/// tell these apart at a call site.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			uint fieldValue,
			ushort fieldId);

		/// <summary>
		/// long and ulong are eight bytes and passed by value; no pointer or pinning is involved.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI64Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			long fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU64Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			ulong fieldValue,
			ushort fieldId);

		/// <summary>
		/// A double narrowed to float loses precision before the call, for example 0.1 is not held
		/// exactly in either type and differs between them.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddF32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			float fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddF64Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			double fieldValue,
			ushort fieldId);

		/// <summary>
		/// Same managed signature as tibrvMsg_AddU16Ex, with fieldValue and fieldId both ushort, so
		/// argument order is the only thing keeping port and id apart.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddIPPort16Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			ushort fieldValue,
			ushort fieldId);

		/// <summary>
		/// The declaration imposes no byte order; whatever ordering the caller packs into the uint
		/// is passed unchanged.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddIPAddr32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			uint fieldValue,
			ushort fieldId);

		/// <summary>
		/// Array pattern for the calls that follow: the marshaler pins or copies the managed array
		/// for this one call only, and elementCount must not exceed its Length.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI8ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] sbyte[] fieldValue,
			uint elementCount,
			ushort fieldId);

		/// <summary>
		/// Same managed signature as tibrvMsg_AddOpaqueEx, so the chosen entry point alone decides
		/// which field type the bytes become.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU8ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] byte[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI16ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] short[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU16ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] ushort[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI32ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] int[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU32ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] uint[] fieldValue,
			uint elementCount,
			ushort fieldId);

		/// <summary>
		/// Eight-byte elements, so elementCount 3 covers 24 bytes of the pinned array.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddI64ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] long[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddU64ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] ulong[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddF32ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] float[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddF64ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] double[] fieldValue,
			uint elementCount,
			ushort fieldId);

		/// <summary>
		/// Only the array of pointers is marshaled; each element must already point at
		/// caller-prepared unmanaged text that stays valid for the call, and the caller frees those
		/// blocks afterwards.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddStringArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] IntPtr[] fieldValue,
			uint elementCount,
			ushort fieldId);

		/// <summary>
		/// Each IntPtr element is a message handle, so every handle in the array must be live when
		/// the call is made.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddMsgArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] IntPtr[] fieldValue,
			uint elementCount,
			ushort fieldId);

		/// <summary>
		/// Unlike the string calls, the data comes with an explicit uint length, so the native side
		/// is told how many bytes follow the pointer.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_AddXmlEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			uint length,
			ushort fieldId);

		/// <summary>
		/// Same ref struct contract as tibrvMsg_AddField; the struct is visible to native code only
		/// during the call.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateField(IntPtr nativeMessage,
			ref NativeMessageField nativeMessageField);

		/// <summary>
		/// Each Update call has the same parameter list as its Add counterpart, so a signature
		/// change on one side should be matched on the other.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateMsgEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateDateTimeEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateOpaqueEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] byte[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateStringEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			ushort fieldId);

		/// <summary>
		/// Aliases the native tibrvMsg_UpdateStringEx with a byte[] value, like
		/// tibrvMsg_AddStringExEx does for the Add call.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", EntryPoint = "tibrvMsg_UpdateStringEx", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateStringExEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] byte[] fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateBoolEx(IntPtr nativeMessage,
			IntPtr fieldName,
			int fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI8Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			sbyte fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU8Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			byte fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI16Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			short fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU16Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			ushort fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			int fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			uint fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI64Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			long fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU64Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			ulong fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateF32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			float fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateF64Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			double fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateIPPort16Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			ushort fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateIPAddr32Ex(IntPtr nativeMessage,
			IntPtr fieldName,
			uint fieldValue,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI8ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] sbyte[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU8ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] byte[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI16ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] short[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU16ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] ushort[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI32ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] int[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU32ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] uint[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateI64ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] long[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateU64ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] ulong[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateF32ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] float[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateF64ArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] double[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateStringArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] IntPtr[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateMsgArrayEx(IntPtr nativeMessage,
			IntPtr fieldName,
			[MarshalAs(UnmanagedType.LPArray)] IntPtr[] fieldValue,
			uint elementCount,
			ushort fieldId);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_UpdateXmlEx(IntPtr nativeMessage,
			IntPtr fieldName,
			IntPtr fieldValue,
			uint length,
			ushort fieldId);

		/// <summary>
		/// Takes the name pointer and fieldId together, with no value.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_RemoveFieldEx(IntPtr nativeMessage,
			IntPtr fieldName,
			ushort fieldId);

		/// <summary>
		/// Takes a uint instance number in place of fieldId, so this overload does not take an id
		/// at all.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_RemoveFieldInstance(IntPtr nativeMessage,
			IntPtr fieldName,
			uint instanceNumber);
		#endregion

		/// <summary>
		/// Takes only the handle and returns Status; no pointer comes back.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_Detach(IntPtr nativeMessage);

		/// <summary>
		/// Unlike the out parameters above, ref sends the caller's current value in as well, so C#
		/// requires the IntPtr to be assigned, typically IntPtr.Zero, before the call; the native
		/// result is copied back into it.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_CreateEx(ref IntPtr nativeMessage, uint initialSize);

		#region Property methods
		/// <summary>
		/// The count comes back as a uint through the out parameter and is only meaningful when
		/// Status reports success.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetNumFields(IntPtr nativeMessage,
			out uint fieldCount);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetByteSize(IntPtr nativeMessage,
			out uint size);

		/// <summary>
		/// subject is a caller-prepared unmanaged pointer, handled the same way as field names.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_SetSendSubject(IntPtr nativeMessage,
			IntPtr subject);

		/// <summary>
		/// Returns a bare address; turning it into a managed string is left to the caller.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetSendSubject(
			IntPtr nativeMessage,
			out IntPtr sendSubject);

		/// <summary>
		/// Same pointer contract as tibrvMsg_SetSendSubject.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_SetReplySubject(IntPtr nativeMessage,
			IntPtr subject);

		/// <summary>
		/// Same out-pointer contract as tibrvMsg_GetSendSubject.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetReplySubject(
			IntPtr nativeMessage,
			out IntPtr replySubject);

		/// <summary>
		/// The only call here with no message handle parameter; typeID is a byte, so values run
		/// from 0 to 255.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_SetOpaqueHandlers(byte typeID);

		/// <summary>
		/// The encoding name comes back as a raw pointer, read the same way as the subject getters.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetMsgEncoding(IntPtr nativeMessage, out IntPtr encodingName);

		/// <summary>
		/// Takes only the handle; its counterpart tibrvMsg_ClearReferences has the identical
		/// signature.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_MarkReferences(IntPtr nativeMessage);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_ClearReferences(IntPtr nativeMessage);

		/// <summary>
		/// The id comes back as a uint through the out parameter.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetEventId(IntPtr nativeMessage, out uint eventId);

		/// <summary>
		/// The closure is returned as a bare IntPtr, so turning it back into anything managed is up
		/// to the caller.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
		public static extern Status tibrvMsg_GetClosure(IntPtr nativeMessage, out IntPtr closure);

		#endregion
	}
}
