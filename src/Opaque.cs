namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Uninterpreted bytes held in a message field.
	/// </summary>
	public class Opaque
	{
		internal byte[] value;

		/// <summary>The bytes.</summary>
		public byte[] Value
		{
			get
			{
				return value;
			}
			set
			{
				this.value = value;
			}
		}

		public Opaque()
		{
		}
	}
}
