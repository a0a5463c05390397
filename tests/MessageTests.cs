/*
 * Checks message contents on their own, with no transport. Every supported field type must
 * round-trip through AddField and GetField. The tests address fields by name, instance, index and
 * numeric id, and cover updating, removing, serializing, copying and printing. They also run
 * custom types through a registered adapter and validate subjects.
 */
using System;
using System.Net;
using System.Xml;
using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class MessageTests
	{
		/// <summary>
		/// Parses the text into a document, so XML fields can be added and compared through
		/// OuterXml.
		/// </summary>
		static XmlDocument Xml(string text)
		{
			var doc = new XmlDocument();
			doc.LoadXml(text);
			return doc;
		}

		[Fact]
		public void EveryFieldTypeReadsBack()
		{
			var nested = new Message();
			nested.AddField("inner", "x");
			// AddTicks(1234567) adds 0.1234567 s, so the equality check below shows the field
			// keeps time to the tick.
			var date = new DateTime(2024, 5, 6, 7, 8, 9).AddTicks(1234567);
			var m = new Message();
			m.AddField("bool", true);
			m.AddField("i8", (sbyte)-8);
			m.AddField("u8", (byte)8);
			m.AddField("i16", (short)-16);
			m.AddField("u16", (ushort)16);
			m.AddField("i32", -32);
			m.AddField("u32", 32u);
			m.AddField("i64", -64L);
			m.AddField("u64", 64UL);
			m.AddField("f32", 3.5f);
			m.AddField("f64", 6.25);
			m.AddField("str", "hello");
			m.AddField("date", date);
			m.AddField("opaque", new Opaque { Value = new byte[] { 1, 2, 3 } });
			// A zero-length opaque reads back as an empty array rather than null.
			m.AddField("empty", new Opaque { Value = new byte[0] });
			m.AddField("port", new IPPort { Value = 7500 });
			m.AddField("addr", IPAddress.Parse("10.1.2.3"));
			m.AddField("ai8", new sbyte[] { -1, 2 });
			m.AddField("au8", new byte[] { 1, 2 });
			m.AddField("ai16", new short[] { -1, 2 });
			m.AddField("au16", new ushort[] { 1, 2 });
			m.AddField("ai32", new[] { -1, 2 });
			m.AddField("au32", new uint[] { 1, 2 });
			m.AddField("ai64", new long[] { -1, 2 });
			m.AddField("au64", new ulong[] { 1, 2 });
			m.AddField("af32", new[] { 1.5f, 2 });
			m.AddField("af64", new[] { 1.5, 2 });
			m.AddField("astr", new[] { "a", "bc" });
			m.AddField("msg", nested);
			// The same nested message can appear in an array more than once.
			m.AddField("amsg", new[] { nested, nested });
			m.AddField("xml", Xml("<a b=\"1\">t</a>"));

			Assert.True((bool)m.GetField("bool"));
			Assert.Equal((sbyte)-8, (sbyte)m.GetField("i8"));
			Assert.Equal((byte)8, (byte)m.GetField("u8"));
			Assert.Equal((short)-16, (short)m.GetField("i16"));
			Assert.Equal((ushort)16, (ushort)m.GetField("u16"));
			Assert.Equal(-32, (int)m.GetField("i32"));
			Assert.Equal(32u, (uint)m.GetField("u32"));
			Assert.Equal(-64L, (long)m.GetField("i64"));
			Assert.Equal(64UL, (ulong)m.GetField("u64"));
			Assert.Equal(3.5f, (float)m.GetField("f32"));
			Assert.Equal(6.25, (double)m.GetField("f64"));
			Assert.Equal("hello", (string)m.GetField("str"));
			Assert.Equal(date, (DateTime)m.GetField("date"));
			Assert.Equal(new byte[] { 1, 2, 3 }, ((Opaque)m.GetField("opaque")).Value);
			Assert.Empty(((Opaque)m.GetField("empty")).Value);
			Assert.Equal((ushort)7500, ((IPPort)m.GetField("port")).Value);
			Assert.Equal(IPAddress.Parse("10.1.2.3"), (IPAddress)m.GetField("addr"));
			Assert.Equal(new sbyte[] { -1, 2 }, (sbyte[])m.GetField("ai8"));
			Assert.Equal(new byte[] { 1, 2 }, (byte[])m.GetField("au8"));
			Assert.Equal(new short[] { -1, 2 }, (short[])m.GetField("ai16"));
			Assert.Equal(new ushort[] { 1, 2 }, (ushort[])m.GetField("au16"));
			Assert.Equal(new[] { -1, 2 }, (int[])m.GetField("ai32"));
			Assert.Equal(new uint[] { 1, 2 }, (uint[])m.GetField("au32"));
			Assert.Equal(new long[] { -1, 2 }, (long[])m.GetField("ai64"));
			Assert.Equal(new ulong[] { 1, 2 }, (ulong[])m.GetField("au64"));
			Assert.Equal(new[] { 1.5f, 2 }, (float[])m.GetField("af32"));
			Assert.Equal(new[] { 1.5, 2 }, (double[])m.GetField("af64"));
			Assert.Equal(new[] { "a", "bc" }, (string[])m.GetField("astr"));
			Assert.Equal("x", (string)((Message)m.GetField("msg")).GetField("inner"));
			// GetField returns a MessageField, or null when the field is absent, which converts to
			// the stored value. The message-array conversion here is implicit; the other
			// conversions use explicit casts.
			Message[] array = m.GetField("amsg");
			Assert.Equal(2, array.Length);
			Assert.Equal("x", (string)array[1].GetField("inner"));
			Assert.Equal("<a b=\"1\">t</a>", ((XmlDocument)m.GetField("xml")).OuterXml);

			// 17 scalar fields, 11 arrays and 3 message or XML fields make 31; each array counts
			// as one field.
			Assert.Equal(31u, m.FieldCount);
			Assert.Equal((uint)m.ToByteArray().Length, m.Size);
			Assert.Null(m.GetField("missing"));
		}

		[Fact]
		public void InstancesIndexesAndIds()
		{
			var m = new Message();
			m.AddField("n", 1);
			m.AddField("n", 2);
			m.AddField("other", "o", 7);
			// Instances are numbered from 1 and a missing instance gives null. Indexes start at 0,
			// so index 2 is the third field, "other".
			Assert.Equal(1, (int)m.GetFieldInstance("n", 1));
			Assert.Equal(2, (int)m.GetFieldInstance("n", 2));
			Assert.Null(m.GetFieldInstance("n", 3));
			MessageField byIndex = m.GetFieldByIndex(2);
			Assert.Equal("other", byIndex.Name);
			Assert.Equal((ushort)7, byIndex.ID);
			Assert.Null(m.GetFieldByIndex(3));
			// A null name looks a field up by id alone, and a name plus its matching id also
			// works. Pairing "n" with id 7, which belongs to "other", gives IDConflict. Reusing id
			// 7 in an add gives IDInUse.
			Assert.Equal("o", (string)m.GetField(null, 7));
			Assert.Equal("o", (string)m.GetField("other", 7));
			Assert.Equal(Status.IDConflict, Assert.Throws<RendezvousException>(() => m.GetField("n", 7)).Status);
			Assert.Equal(Status.IDInUse, Assert.Throws<RendezvousException>(() => m.AddField("again", 5, 7)).Status);
		}

		[Fact]
		public void XmlAsString()
		{
			var m = new Message();
			m.AddField("s", "plain");
			// Only fields stored as XML can be read back as XML text; asking for a string field
			// gives ArgumentsConflict.
			m.AddStringAsXml("x", "<r/>");
			Assert.Equal("<r/>", m.GetXmlAsString("x"));
			Assert.Equal("<r/>", m.GetXmlAsStringByIndex(1));
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => m.GetXmlAsString("s")).Status);
			Assert.Equal(Status.ArgumentsConflict, Assert.Throws<RendezvousException>(() => m.GetXmlAsStringByIndex(0)).Status);
		}

		[Fact]
		public void UpdateReplacesInPlaceOrAdds()
		{
			var m = new Message();
			m.AddField("a", 1);
			m.AddField("b", "x");
			// UpdateField keeps the field's position, so "a" stays at index 0. A missing name is
			// added, and changing a field's type gives InvalidType.
			m.UpdateField("a", 5);
			Assert.Equal("a", m.GetFieldByIndex(0).Name);
			Assert.Equal(5, (int)m.GetField("a"));
			m.UpdateField("c", new[] { "p", "q" });
			Assert.Equal(3u, m.FieldCount);
			Assert.Equal(Status.InvalidType, Assert.Throws<RendezvousException>(() => m.UpdateField("a", "text")).Status);

			var other = new Message();
			other.AddField("b", "y");
			other.AddField("d", 2.5);
			// Fields taken from another message can be passed straight in: "b" is replaced at
			// index 1 and "d" is appended.
			m.UpdateField(other.GetField("b"));
			m.AddField(other.GetField("d"));
			Assert.Equal("y", (string)m.GetFieldByIndex(1));
			Assert.Equal(2.5, (double)m.GetField("d"));
		}

		[Fact]
		public void RemoveFields()
		{
			var m = new Message();
			m.AddField("a", 1);
			m.AddField("a", 2);
			m.AddField("a", 3);
			m.AddField("b", 4, 9);
			m.AddField("c", 5);
			// Removing instance 2 moves the third instance up, so instance 2 now reads 3.
			// RemoveField("a") removes only the first instance, which leaves 3.
			m.RemoveFieldInstance("a", 2);
			Assert.Equal(3, (int)m.GetFieldInstance("a", 2));
			m.RemoveField("a");
			Assert.Equal(3, (int)m.GetField("a"));
			m.RemoveField("b", 9);
			m.RemoveField(m.GetField("c"));
			// Removing "b" by name and id 9 and "c" through its field leaves only "a". A second
			// RemoveFieldInstance for instance 2 then fails with NotFound.
			Assert.Equal(1u, m.FieldCount);
			Assert.Equal(Status.NotFound, Assert.Throws<RendezvousException>(() => m.RemoveField("zz")).Status);
			Assert.Equal(Status.NotFound, Assert.Throws<RendezvousException>(() => m.RemoveFieldInstance("a", 2)).Status);
		}

		[Fact]
		public void BytesCopiesTextAndLifetime()
		{
			var m = new Message();
			m.AddField("s", "v");
			m.AddField("n", 3);
			m.AddField("b", false);
			var fromBytes = new Message(m.ToByteArray());
			var copy = new Message(m);
			// Printed fields appear as name=value in braces, separated by spaces, with strings
			// quoted and booleans upper-case.
			Assert.Equal("{s=\"v\" n=3 b=FALSE}", m.ToString());
			Assert.Equal(m.ToString(), fromBytes.ToString());
			Assert.Equal(m.ToString(), copy.ToString());
			// Bytes that do not form a valid message are refused with CorruptMessage.
			Assert.Equal(Status.CorruptMessage, Assert.Throws<RendezvousException>(() => new Message(new byte[] { 0, 0, 0, 9, 1 })).Status);
			m.Expand(1000);
			// Reset clears every field, and an empty message prints as "{}". A second Dispose must
			// not throw.
			m.Reset();
			Assert.Equal(0u, m.FieldCount);
			Assert.Equal("{}", m.ToString());
			m.Dispose();
			m.Dispose();
		}

		class Point : ICustomDataType
		{
			public int X;
		}

		class PointAdapter : ICustomDataTypeAdapter
		{
			/// <summary>
			/// Identifies this adapter's type by the id 200. The value is stored as the four bytes
			/// BitConverter gives for X and decoded from offset 0.
			/// </summary>
			public byte TypeID => 200;
			public ICustomDataType Decode(byte[] bytes) => new Point { X = BitConverter.ToInt32(bytes, 0) };
			public byte[] Encode(ICustomDataType value) => BitConverter.GetBytes(((Point)value).X);
		}

		/// <summary>
		/// Re-listing the interface maps its TypeID to the hiding property, so registration sees 12
		/// and throws InvalidOperationException.
		/// </summary>
		class BadAdapter : PointAdapter, ICustomDataTypeAdapter
		{
			public new byte TypeID => 12;
		}

		class Unregistered : ICustomDataType
		{
		}

		[Fact]
		public void CustomDataTypes()
		{
			Message.RegisterCustomDataType(typeof(Point), new PointAdapter());
			var m = new Message();
			m.AddField("p", new Point { X = 41 });
			// A custom field is read through Value, which here holds the adapter's decoded object.
			Assert.Equal(41, ((Point)m.GetField("p").Value).X);
			m.UpdateField("p", new Point { X = 42 });
			// Round-tripping through bytes decodes the updated value 42 with the registered
			// adapter.
			Assert.Equal(42, ((Point)new Message(m.ToByteArray()).GetField("p").Value).X);
			Assert.Throws<InvalidOperationException>(() => Message.RegisterCustomDataType(typeof(Unregistered), new BadAdapter()));
			// Adding a type with no registered adapter gives InvalidType.
			Assert.Equal(Status.InvalidType, Assert.Throws<RendezvousException>(() => m.AddField("u", new Unregistered())).Status);
		}

		[Fact]
		public void SendAndReplySubjects()
		{
			var m = new Message();
			Assert.Null(m.SendSubject);
			Assert.Null(m.ReplySubject);
			m.SendSubject = "a.b.>";
			m.ReplySubject = "r.*";
			Assert.Equal("a.b.>", m.SendSubject);
			Assert.Equal("r.*", m.ReplySubject);
			// Wildcards are allowed in subjects set on a message, but the empty element in "a..b"
			// gives InvalidSubject. Setting null clears the subject.
			Assert.Equal(Status.InvalidSubject, Assert.Throws<RendezvousException>(() => m.SendSubject = "a..b").Status);
			m.SendSubject = null;
			Assert.Null(m.SendSubject);
		}
	}
}
