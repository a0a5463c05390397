namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Marks a user type that an ICustomDataTypeAdapter carries in a message field.
	/// </summary>
	public interface ICustomDataType
	{
	}
}
