namespace TIBCO.Rendezvous
{
	/// <summary>
	/// An IP port number held in a message field.
	/// </summary>
	public class IPPort
	{
		internal ushort value;

		/// <summary>The port number.</summary>
		public ushort Value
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

		public IPPort()
		{
		}
	}
}
