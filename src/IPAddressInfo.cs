namespace CyveBex
{
	/// <summary>
	/// Address is kept as text. Both properties start as null and zero until set.
	/// </summary>
	public class IPAddressInfo
	{
		#region Constructors

		public IPAddressInfo()
		{
		}
		#endregion

		#region - Properties

		/// <summary>
		/// Gets/sets the IP address.
		/// </summary>
		public string Address { get; set; }

		/// <summary>
		/// Gets/sets the network interface's IPv4 interface index.
		/// </summary>
		public int interfaceIndex { get; set; }
		#endregion
	}
}
