/*
 * Wraps an XSockets controller as a communication client, using the controller's client GUID as
 * its ID plus a settable name and fallback flag.
 */
using XSockets.Core.XSocket.Helpers;
using XSockets.Core.Common.Socket;
using Lorvator.Collaboration;


namespace CyveBex
{
	class XSocketsClient : ICommunicationClient
	{
		public XSocketsClient(IXSocketController client)
		{
			Client = client;
		}

		#region ICommunicationClient Members

		public IXSocketController Client { get; private set;}

		public string UniqueID
		{
			get
			{
				// Read from the controller on each access, so a null Client makes this throw.
				return Client.ClientGuid.ToString();
			}
		}

		public string Name { get; set; }
		public bool IsFallback { get; set; }

		#endregion
	}
}
