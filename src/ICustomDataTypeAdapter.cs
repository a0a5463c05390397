namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Encodes and decodes a custom data type to and from bytes.
	/// </summary>
	public interface ICustomDataTypeAdapter
	{
		/// <summary>The type id of the custom data type.</summary>
		byte TypeID
		{
			get;
		}

		/// <summary>
		/// Decode takes the bytes that Encode produced, for the type whose id is TypeID.
		/// </summary>
		ICustomDataType Decode(byte[] bytes);

		byte[] Encode(ICustomDataType customDataType);
	}
}
