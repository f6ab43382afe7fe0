/*
 * Runs a WebSocket server that listens on one port on each non-loopback, non-tunnel IPv4 address
 * and keeps connected collaboration clients in step with the presenter's session. Each connection
 * arrives as a CollaborationController. When it reports Ready, handleClientReady either admits it
 * as an XSocketsClient in the shared clients list or answers with NoPresentation or
 * ConnectionRefused. Broadcasts such as pose, pause, set question and screenshot add a numbered
 * Message to messageQueue and push it at once only to clients already caught up; the others fetch
 * it through NextClientMessage requests. StartPresentation clears the queue and issues the session
 * ID that reconnecting clients must present, and EndPresentation closes all clients after two
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MonoMac.AppKit;
using MonoMac.Foundation;
using Lorvator.Collaboration;
using Lorvator.Data;
using Lorvator.Data.Answers;
using Lorvator.Logging;
using Lorvator.Shared;
using XSockets.Core.Common.Configuration;
using XSockets.Core.Common.Socket;
using XSockets.Core.Common.Socket.Event.Arguments;
using XSockets.Core.Configuration;
using XSockets.Core.XSocket.Helpers;
using XSockets.Plugin.Framework;
using XSockets.Plugin.Framework.Exceptions;

namespace CyveBex
{
	/// <summary>
	/// Client commands other than Ready and NextClientMessage are passed on to listeners through
	/// CollaborationEvent, with the sending client and any answer timing attached first.
	/// </summary>
	public class XSocketsServer : ICommunicationServer
	{
		/// <summary>
		/// Obtained from the composition container in the constructor; Start, Stop and
		/// RestartServer drive its listeners.
		/// </summary>
		IXSocketServerContainer xsocket;
		/// <summary>
		/// Holds only XSocketsClient instances, added in handleClientReady. Loops elsewhere cast
		/// each element to XSocketsClient and iterate over a copy, so an add or remove during a
		/// send does not break the loop.
		/// </summary>
		List<ICommunicationClient> clients;

		/// <summary>
		/// Taken around additions to and removals from clients; lookups and broadcasts read copies
		/// of the list without it.
		/// </summary>
		object thisLock = new object();
		/// <summary>
		/// Numbered message log that clients read in order. A client asks for the message after the
		/// last number it received, and the broadcast methods compare that position with the number
		/// of the newest message.
		/// </summary>
		MessageQueue messageQueue = new MessageQueue();

		/// <summary>
		/// Number of the queued message of each kind; 0 means none has been queued since the last
		/// reset. Each is used to remove or replace the previous message of that kind.
		/// </summary>
		int poseQuestionMessageNumber = 0;
		int pauseQuestionMessageNumber = 0;
		int setQuestionMessageNumber = 0;
		int updateScreenShotMessageNumber = 0;

		PresentationSettings presentationSettings = null;
		BasePresentation presentation = null;
		/// <summary>
		/// A copy made through an XElement round trip in UpdateCurrentQuestionAndScreenshot.
		/// Incoming screenshots update its HighQualityImage.
		/// </summary>
		Question currentQuestion = null;

		/// <summary>
		/// The one-shot timer armed by EndPresentation and the event it sets once every client has
		/// been closed; the finalizer waits on that event.
		/// </summary>
		Timer endPresentationTimer = null;
		AutoResetEvent endPresentationARE = null;

		/// <summary>
		/// Most recent screenshot as base64 JPEG text, embedded in each new SetQuestionMessage.
		/// </summary>
		string lastScreenShotBase64Image = String.Empty;
		string presenterAppName = String.Empty;
		string presenterAppID = String.Empty;
		/// <summary>
		/// Set to a new value by each StartPresentation and cleared by EndPresentation. A Ready
		/// client that sends the same SessionID with a nonzero RemoteID counts as a reconnect.
		/// </summary>
		Guid sessionID = Guid.Empty;

		/// <summary>
		/// MinValue means no question is open. While it holds, queued PoseQuestion messages are
		/// skipped and answers get no ResponseTime.
		/// </summary>
		DateTime poseTime = DateTime.MinValue;
		/// <summary>
		/// Time of the last start, pose or pause. SetQuestion within 300 ms of it sends in the
		/// background instead of inline.
		/// </summary>
		DateTime lastMessageTime = DateTime.MinValue;

		/// <summary>
		/// Consulted when a new client reports Ready; reconnecting clients are admitted even while
		/// it is set.
		/// </summary>
		bool clientLoginsDisabled = false;
		/// <summary>
		/// Sent to refused clients in ConnectionRefused payloads.
		/// </summary>
		int clientLimit = 0;

		/// <summary>
		/// Main screen size, refreshed on screen-parameter changes; it becomes the canvas size when
		/// the presentation settings leave either dimension at 0.
		/// </summary>
		int screenWidth;
		int screenHeight;

		/// <summary>
		/// Uses port 8081.
		/// </summary>
		public XSocketsServer ()
			: this(8081)
		{
		}

		public XSocketsServer (int communicationsPort)
		{	
			// Reads the screen size once here and again on each
			// NSApplicationDidChangeScreenParametersNotification.
			NSScreen screen = NSScreen.MainScreen;
			screenWidth = (int)screen.Frame.Width;
			screenHeight = (int)screen.Frame.Height;

			NSNotificationCenter notificationCenter = NSNotificationCenter.DefaultCenter;
			notificationCenter.AddObserver("NSApplicationDidChangeScreenParametersNotification", ScreenChanged);

			clients = new List<ICommunicationClient> ();

			// A port of 0 is treated as "unset" and falls back to 8081, the same as the
			// parameterless constructor.
			if (communicationsPort == 0) {
				communicationsPort = 8081;
			}

			this.Port = communicationsPort;

			// Composition and other errors are only logged here, leaving xsocket unassigned.
			try {
				xsocket = Composable.GetExport<IXSocketServerContainer>();
			}
			catch (CompositionException ex) {
				Lorvator.Logging.Trace.WriteLine(ex.CustomMessage);
				Lorvator.Logging.Trace.WriteLine(ex.StackTrace);
			}
			catch (Exception ex) {
				Lorvator.Logging.Trace.WriteLine (ex.ToString());
			}

			xsocket.OnError += xsocket_OnError;
		}

		public int Port { get; set;}

		public event CollaborationEventHandler CollaborationEvent;
		public event ClientConnectedHandler ClientConnected;
		public event ClientConnectedHandler ClientDisconnected;
		public event ClientConnectedHandler ClientReconnected;

		/// <summary>
		/// Waits up to 5 seconds for the EndPresentation timer to finish closing clients before
		/// disposing the event.
		/// </summary>
		~XSocketsServer ()
		{
			if (endPresentationARE != null) {
				endPresentationARE.WaitOne (5000);
				endPresentationARE.Dispose ();
			}
		}

		void ScreenChanged(NSNotification notification)
		{
			NSScreen screen = NSScreen.MainScreen;
			screenWidth = (int)screen.Frame.Width;
			screenHeight = (int)screen.Frame.Height;
		}

		void xsocket_OnError (object sender, OnErrorArgs e)
		{
		}

		/// <summary>
		/// The handler is copied to a local first, so an unsubscription between the null check and
		/// the call cannot leave a null delegate to invoke.
		/// </summary>
		protected virtual void OnCollaborationEvent (CollaborationEventArgs e)
		{
			var handler = CollaborationEvent;
			if (handler != null)
				handler (this, e);
		}

		public List<ICommunicationClient> Clients
		{
			get
			{
				return clients;
			}
		}

		/// <summary>
		/// Binds the listeners first, then subscribes so that each new CollaborationController gets
		/// its error, close and command handlers.
		/// </summary>
		public void Start()
		{
			this.StartXSocketServer();
			xsocket.OnServerClientConnection += new EventHandler<OnClientConnectArgs>(xsocket_OnServerClientConnection);
			Lorvator.Logging.Trace.WriteLine ("xsockets running on: " + Port);
		}

		List<IConfigurationSetting> StartXSocketServer()
		{
			List<IConfigurationSetting> configSettings = new List<IConfigurationSetting>();

			List<IPAddressInfo> localIPInfo = XSocketsServer.GetLocalIPAddressInfos();

			foreach (IPAddressInfo ipInfo in localIPInfo)
			{
				string ip = ipInfo.Address;

				var ws = GetUri("ws://" + ip + ":" + Port);

				ConfigurationSetting cs = new ConfigurationSetting(ws.ToString ());
				configSettings.Add(cs);
			}

			try 
			{
				xsocket.StartServers(true, false, configSettings);
			}
			catch (SocketException)
			{
				// Nothing listens on a port that could not be bound, so the caller is told rather
				// than Start reporting the server as running.
				throw;
			}

			return configSettings;
		}

		/// <summary>
		/// Unsubscribes before stopping, so no handlers are attached to connections that arrive
		/// while the servers shut down.
		/// </summary>
		public void Stop()
		{
			if (xsocket != null) {
				xsocket.OnServerClientConnection -= xsocket_OnServerClientConnection;
				xsocket.StopServers ();
			}
		}

		/// <summary>
		/// Rebinds on the addresses found now, which may differ from those bound at Start. The
		/// connection handler stays subscribed across the restart.
		/// </summary>
		void RestartServer()
		{
			this.xsocket.StopServers();
			this.StartXSocketServer();
		}

		public Uri GetUri(string location)
		{
			try
			{
				return new Uri(location);
			}
			catch (Exception)
			{
				return new Uri(String.Format("ws://{0}", location));
			}
		}

		/// <summary>
		/// Reports the interface index from the IPv4 properties of the adapter next to each
		/// address, so two IPv4 addresses on one adapter share an index.
		/// </summary>
		public static List<IPAddressInfo> GetLocalIPAddressInfos()
		{
			List<IPAddressInfo> retList = new List<IPAddressInfo>();

			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Skips loopback and tunnel interfaces, and listens on every IPv4 address of the
				// remaining interfaces.
				if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
				// Only InterNetwork (IPv4) unicast addresses are kept; IPv6 addresses on the same
				// adapter are ignored.
				foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
				{
					if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						var ipProps = nic.GetIPProperties().GetIPv4Properties();

						IPAddressInfo info = new IPAddressInfo();
						info.Address = ip.Address.ToString();
						info.interfaceIndex = ipProps.Index;

						retList.Add(info);
					}
				}
			}
			return retList;
		}

		/// <summary>
		/// Only CollaborationController connections get handlers; other controller types receive no
		/// event wiring from this class.
		/// </summary>
		void xsocket_OnServerClientConnection (object sender, OnClientConnectArgs e)
		{
			if (e.Controller is CollaborationController) {
					
				CollaborationController collaborationController = e.Controller as CollaborationController;
				collaborationController.OnError += collaborationController_OnError;
				collaborationController.OnClose += collaborationController_OnClose;
				collaborationController.CollaborationEvent += collaborationController_CollaborationEvent;
			}
		}

		static void collaborationController_OnError (object sender, OnErrorArgs e)
		{
			Lorvator.Logging.Trace.WriteLine ("XSocketsServerError: " + e.Message + " - error: " + e.Exception);
		}

		public bool ClientLoginsDisabled
		{
			get
			{
				return clientLoginsDisabled;
			}
			set
			{
				this.clientLoginsDisabled = value;
			}
		}

		public int ClientLimit
		{
			get 
			{
				return this.clientLimit;
			}
			set 
			{
				clientLimit = value;
			}
		}

		/// <summary>
		/// True only when settings exist and the type is neither SelfPaced nor Simple; clients are
		/// admitted only while this holds.
		/// </summary>
		bool IsCollaborationPresentation()
		{
			if (presentationSettings == null)
				return false;

			if (presentationSettings.SessionSettings.PresentationType == PresentationType.SelfPaced)
				return false;

			if (presentationSettings.SessionSettings.PresentationType == PresentationType.Simple)
				return false;

			return true;
		}

		/// <summary>
		/// Enriches the event value before dispatch. The client lookup yields null for a controller
		/// not yet admitted to clients. ResponseTime is the number of seconds since poseTime: a
		/// question posed at 10:00:00 and answered at 10:00:12.5 gives 12.5.
		/// </summary>
		void collaborationController_CollaborationEvent(object sender, CollaborationEventArgs e)
		{
			DateTime now = DateTime.Now;

			if (e.Value is ICommunicationClientMessage) {
				ICommunicationClientMessage clientMessage = e.Value as ICommunicationClientMessage;
				clientMessage.Client = GetCommunicationClient (sender as IXSocketController);
			}

			if (e.Value is ClientAnswer) {
				var clientAnswer = e.Value as ClientAnswer;
				if (this.poseTime != DateTime.MinValue) {
					clientAnswer.ResponseTime = (float)(now - this.poseTime).TotalSeconds;
				}
			}

			if (e.Value is ClientJoin) {
				var clientJoin = e.Value as ClientJoin;
				// Copies the name from the join message onto the client object found above.
				clientJoin.Client.Name = clientJoin.Name;
			}

			// Ready and NextClientMessage are handled here and not forwarded; every other command
			// goes to CollaborationEvent listeners.
			switch (e.Command) {
				case CollaborationCommand.Ready: 
					handleClientReady(sender as CollaborationController);
					break; 
				case CollaborationCommand.NextClientMessage: 
					SendNextQueuedMessageToClient(e);
					break; 
				default: 
					OnCollaborationEvent(e);
					break; 
			}
		}

		/// <summary>
		/// Reads the isFallback, SessionID and RemoteID connection parameters. A missing or
		/// unparsable parameter leaves false, Guid.Empty or 0.
		/// </summary>
		void handleClientReady(CollaborationController collaborationController)
		{
			bool isFallback = false;
			
			Guid clientSessionID = Guid.Empty;
			short clientRemoteID = 0;
			 
			if (XSocketHelper.HasParameterKey (collaborationController, "isFallback")) {
				Boolean.TryParse (XSocketHelper.GetParameter (collaborationController, "isFallback"), out isFallback);
			}

			if (XSocketHelper.HasParameterKey (collaborationController, "SessionID")) {
				Guid.TryParse (XSocketHelper.GetParameter (collaborationController, "SessionID"), out clientSessionID);
			}

			if (XSocketHelper.HasParameterKey (collaborationController, "RemoteID")) {
				Int16.TryParse (XSocketHelper.GetParameter (collaborationController, "RemoteID"), out clientRemoteID);
			}

			// A reconnect needs a non-empty SessionID equal to the current session and a nonzero
			// RemoteID; after EndPresentation, sessionID is empty, so nothing counts as a
			// reconnect.
			var isReconnect = (clientSessionID != Guid.Empty && clientSessionID == sessionID && clientRemoteID != 0);
			
			// SetLanguage is sent to every Ready client whatever the outcome below, on a
			// background task with its own autorelease pool and a 2-second delay for fallback
			// clients.
			Task.Factory.StartNew(() => { 
									using (var autoreleasePool = new NSAutoreleasePool()) {
											Lorvator.Logging.Trace.WriteLine("Sending setLanguage");
											if (isFallback) {
												System.Threading.Thread.Sleep(2000);
											}

											XSocketHelper.Send(collaborationController, new { language = "en-us" }, "SetLanguage");
										}		
									  });

			// The branches are checked in order: no collaboration presentation, then a stale
			// session, then admission, then refusal. Only the admission branch adds the client to
			// clients, so a refused controller stays out of every broadcast.
			if (!IsCollaborationPresentation()) {
				Task.Factory.StartNew(() => { 
					using (var autoreleasePool = new NSAutoreleasePool()) {
						if (isFallback) {
							System.Threading.Thread.Sleep(2000);
						}

						XSocketHelper.Send(collaborationController, null, "NoPresentation");
					}
					});
			} else if (clientSessionID != Guid.Empty && clientSessionID != sessionID) {
				Task.Factory.StartNew(() => { 
						using (var autoreleasePool = new NSAutoreleasePool()) {
						if (isFallback) {
							System.Threading.Thread.Sleep(2000);
						}
						
						XSocketHelper.Send(collaborationController, new { reason = "SessionHasEnded", clientLimit = clientLimit }, "ConnectionRefused");
					}
					});
			} else if (!clientLoginsDisabled || isReconnect) {
				// The controller and its wrapper are linked before the add, and the add is locked
				// because DisconnectClient removes from the same list.
				collaborationController.Server = this;
				XSocketsClient client = new XSocketsClient (collaborationController);
				lock (thisLock) {
					clients.Add (client);
				}

				client.IsFallback = isFallback;

				// The current settings and presenter details are replayed to the new client. After
				// that the client is announced: ClientConnected for a new client only in anonymous
				// sessions, and ClientReconnected carrying its RemoteID for a reconnect.
				if (presentationSettings != null) {
					Task.Factory.StartNew(() => { 
							using (var autoreleasePool = new NSAutoreleasePool()) {
							Lorvator.Logging.Trace.WriteLine("Sending StartPresentation");
							if (client.IsFallback) {
								System.Threading.Thread.Sleep(2400);
							}
							
							StartPresentation(client, presentationSettings, presentation, presenterAppName, presenterAppID);
							
							if (!isReconnect) {
								if (presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.Anonymous) {
									var clientConnectedEventArgs = new ClientConnectedEventArgs (client);
									OnClientConnected(clientConnectedEventArgs);
								}
							} else {
								var clientConnectedEventArgs = new ClientConnectedEventArgs (client);
								clientConnectedEventArgs.RemoteID = clientRemoteID;
								OnClientReconnected(clientConnectedEventArgs);
							}
						}
					});
				}
			} else {
				Task.Factory.StartNew(() => { 
					using (var autoreleasePool = new NSAutoreleasePool()) {
						if (isFallback) {
							System.Threading.Thread.Sleep(2000);
						}
						
						XSocketHelper.Send(collaborationController, new { reason = "ClientLimit", clientLimit = clientLimit }, "ConnectionRefused");
					}
				});
			}
		}

		/// <summary>
		/// Handles a client's pull request. The client's reported PreviousMessageNumber becomes its
		/// LastSentMessageNumber, which the broadcast methods use to find caught-up clients. The
		/// controller is marked Busy while messages remain and cleared once noMoreMessages has been
		/// sent; fallback clients get a 500 ms delay.
		/// </summary>
		void SendNextQueuedMessageToClient(CollaborationEventArgs e)
		{
			NextClientMessage nextClientMessage = e.Value as NextClientMessage;
			Message message = GetNextValidMessageInQueue(nextClientMessage.PreviousMessageNumber);

			XSocketsClient client = nextClientMessage.Client as XSocketsClient;
			if(client != null)
			{
				CollaborationController cc = client.Client as CollaborationController;
				cc.LastSentMessageNumber = nextClientMessage.PreviousMessageNumber;

				Lorvator.Logging.Trace.WriteLine("Client #" + cc.RemoteID + " " + client.UniqueID + " requested next message after message number: " + nextClientMessage.PreviousMessageNumber);
				
				if (message != null) {
					cc.Busy = true;
					
					Lorvator.Logging.Trace.WriteLine("Client #" + cc.RemoteID + " " + client.UniqueID + ": message name = " + message.Name + "; number = " + message.Number);

					Task.Factory.StartNew(() => {
											using (var autoreleasePool = new NSAutoreleasePool()) {
												if (client.IsFallback) {
												System.Threading.Thread.Sleep(500);
												}
												XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, message.Data, message.Name));
										    }
									  });
				} else {
					Lorvator.Logging.Trace.WriteLine("Client #" + cc.RemoteID + " " + client.UniqueID + ": no messages remaining");
					
					Task.Factory.StartNew(() => {
											using (var autoreleasePool = new NSAutoreleasePool()) {
												if (client.IsFallback) {
														System.Threading.Thread.Sleep(500);
												}
												XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, null, "noMoreMessages"));
												cc.Busy = false;
											}										
										});
				}
			}
		}

		/// <summary>
		/// Walks forward past PoseQuestion messages while no question is open, restarting each pass
		/// from the skipped message's number. For example, with PoseQuestion #5 and PauseQuestion
		/// #6 queued after a pause, a search from 4 skips #5 and returns #6. A null result means
		/// nothing deliverable remains.
		/// </summary>
		Message GetNextValidMessageInQueue(int startMessageNumber)
		{
			Message message = null;

			int number = startMessageNumber;

			// There are some caveats in the server business logic as to when clients can have the next
			// message in its queue.  The logic is to eliminate false positives when a valid client request response 
			// comes back.
			do {
				message = messageQueue.NextMessage(number);
				if (message != null) {
					number = message.Number;
				}
			} while (IsInvalidPoseMessage(message));

			return message;
		}

		/// <summary>
		/// Hides a queued question from clients only while poseTime is MinValue, which
		/// PauseQuestion sets.
		/// </summary>
		bool IsInvalidPoseMessage(Message m)
		{
			return (m != null && m.Name == "PoseQuestion" && poseTime == DateTime.MinValue);
		}

		void collaborationController_OnClose(object sender, OnClientDisconnectArgs e)
		{
			DisconnectClient(e.Controller);
		}

		/// <summary>
		/// Detaches all three handlers first so a closed controller raises nothing more.
		/// ClientDisconnected is raised while thisLock is held, and only for controllers that were
		/// admitted to clients.
		/// </summary>
		void DisconnectClient(IXSocketController xSocketController)
		{
			if (xSocketController is CollaborationController) {
				(xSocketController as CollaborationController).OnError -= collaborationController_OnError;
				(xSocketController as CollaborationController).OnClose -= collaborationController_OnClose;
				(xSocketController as CollaborationController).CollaborationEvent -= collaborationController_CollaborationEvent;

				XSocketsClient client = null;

				lock (thisLock) {

					client = GetCommunicationClient(xSocketController) as XSocketsClient;
					if (client != null) {
						clients.Remove (client);

						ClientConnectedEventArgs ccea = new ClientConnectedEventArgs (client);
						OnClientDisconnected (ccea);
					}
				}
			}
		}

		/// <summary>
		/// Matches by reference to the underlying controller in a copy of the list; returns null
		/// when the controller was never admitted or was already removed.
		/// </summary>
		ICommunicationClient GetCommunicationClient(IXSocketController xSocketController)
		{
			ICommunicationClient client = null;

			foreach (XSocketsClient candidateClient in  new List<ICommunicationClient>(Clients)) {
				if (candidateClient.Client == xSocketController) {
					client = candidateClient;
					break;
				}
			}
			return client;
		}

		/// <summary>
		/// Linear search by UniqueID over a copy of the list, returning the first match or null.
		/// </summary>
		ICommunicationClient GetCommunicationClientWithID(string clientUniqueID)
		{
			ICommunicationClient client = null;

			foreach (ICommunicationClient candidateClient in  new List<ICommunicationClient>(Clients)) {
				if (candidateClient.UniqueID == clientUniqueID) {
					client = candidateClient;
					break;
				}
			}
			return client;
		}

		/// <summary>
		/// These raisers are public so callers can announce clients themselves, as
		/// handleClientReady and StartPresentation do here.
		/// </summary>
		public void OnClientConnected(ClientConnectedEventArgs e)
		{
			if (ClientConnected != null)
				ClientConnected(this, e);
		}

		public void OnClientDisconnected(ClientConnectedEventArgs e)
		{
			if (ClientDisconnected != null)
				ClientDisconnected(this, e);
		}

		public void OnClientReconnected(ClientConnectedEventArgs e)
		{
			if (ClientReconnected != null)
				ClientReconnected(this, e);
		}

		/// <summary>
		/// Encodes the image as JPEG base64 and reuses the string overload, so both paths queue the
		/// same message.
		/// </summary>
		public void UpdateScreenshot(Image image)
		{
			Lorvator.Logging.Trace.WriteLine("Calling XSocketsServer: UpdateScreenshot");
			string base64Image = Data.ConvertImageToBase64String(image, ImageFormat.Jpeg);
			this.UpdateScreenshot(base64Image);
		}

		/// <summary>
		/// Returns the first client's controller, or null with no clients; callers use it only to
		/// return early when nobody is connected.
		/// </summary>
		CollaborationController GetCollaborationController()
		{
			CollaborationController collaborationController = null;

			if (clients.Count > 0) {
				XSocketsClient client = clients[0] as XSocketsClient;
				collaborationController = client.Client as CollaborationController;
			}

			return collaborationController;
		}

		/// <summary>
		/// Stores the image and queues it, replacing the previously queued UpdateScreenShot, so at
		/// most one image message is waiting. The payload's messageNumber is NextMessageNumber read
		/// before Add. The queue's last number, read before the add, marks which clients had caught
		/// up; only those are pushed the image now.
		/// </summary>
		public void UpdateScreenshot(string base64Image)
		{
			this.lastScreenShotBase64Image = base64Image;

			if (currentQuestion != null)
				currentQuestion.HighQualityImage = Data.ConvertBase64ToImage(base64Image);

			int messageNumber = messageQueue.NextMessageNumber;
			object obj = new { message = base64Image, messageNumber };

			// We need to resend this message if the client last sent it before we sent it.  Go through the list
			// and determine who needs to be sent.
			int lastMessageNumber = messageQueue.GetLastMessageNumber();

			messageQueue.RemoveMessage(this.updateScreenShotMessageNumber);
			this.updateScreenShotMessageNumber = messageQueue.Add(new Message() { Name = "UpdateScreenShot", Data = obj });

			CollaborationController collaborationController = GetCollaborationController();
			if (collaborationController == null)
				return;

			Lorvator.Logging.Trace.WriteLine("XSocketsServer.UpdateScreenshot: Sent UpdateScreenShot, messageNumber = " + messageNumber);
			foreach (ICommunicationClient client in new List<ICommunicationClient>(this.clients)) {
				CollaborationController cc = ((client as XSocketsClient).Client as CollaborationController);
				// Is this client is the one that had sent the last message before we sent this one?
				if (lastMessageNumber == cc.LastSentMessageNumber) {
					// Now are there any new messages for this client?
					Message message = GetNextValidMessageInQueue(cc.LastSentMessageNumber);

					// Yes!  Send the new image as the next message.
					if (message != null && message.Number == this.updateScreenShotMessageNumber) {
						XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "UpdateScreenShot"));
					}
				}
			}
		}

		/// <summary>
		/// Sends to one client directly without queueing, and marks it Busy.
		/// </summary>
		public void UpdateScreenshot(ICommunicationClient client, Image image)
		{
			string base64Image = Data.ConvertImageToBase64String(image, ImageFormat.Jpeg);
			this.UpdateScreenshot(client, base64Image);
		}

		public void UpdateScreenshot(ICommunicationClient client, string base64Image)
		{
			this.lastScreenShotBase64Image = base64Image;

			if (currentQuestion != null)
				currentQuestion.HighQualityImage = Data.ConvertBase64ToImage(base64Image);

			XSocketsClient xSocketsClient = client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController cs = xSocketsClient.Client as CollaborationController;

			// This payload has no messageNumber, unlike the queued broadcast.
			object obj = new { message = base64Image };

			XSocketHelper.Send (cs, obj, "UpdateScreenShot");
			cs.Busy = true;
		}

		/// <summary>
		/// Empty-type questions only refresh the current question and screenshot. Otherwise the
		/// pose time is set, and the previous pose and pause messages are removed so one of each at
		/// most is queued. The new pose is pushed to every client whose next valid message it is.
		/// </summary>
		public void PoseQuestion(Question q)
		{
			this.UpdateCurrentQuestionAndScreenshot(q);

			if (q.Type == QuestionType.Empty)
				return;
			
			this.poseTime = DateTime.Now;
			this.lastMessageTime = this.poseTime;

			// Remove old messages
			messageQueue.RemoveMessage(this.poseQuestionMessageNumber);
			messageQueue.RemoveMessage(this.pauseQuestionMessageNumber);
			this.pauseQuestionMessageNumber = 0;

			// Create the new pose question message.
			object obj = CreateCollaborationPoseQuestionObject(q);
			this.poseQuestionMessageNumber = messageQueue.Add(new Message() { Name = "PoseQuestion", Data = obj });

			// Pose the question.
			CollaborationController collaborationController = GetCollaborationController();
			if (collaborationController == null)
				return;

			foreach (ICommunicationClient client in new List<ICommunicationClient>(clients)) {
				CollaborationController cc = ((client as XSocketsClient).Client as CollaborationController);
				Message message = GetNextValidMessageInQueue(cc.LastSentMessageNumber);
				if (message != null && message.Number == this.poseQuestionMessageNumber) {
					XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "PoseQuestion"));
				}
			}
		}

		/// <summary>
		/// Direct send to one client; it neither queues the question nor sets poseTime, so answers
		/// to it get no ResponseTime unless a broadcast pose is open.
		/// </summary>
		public void PoseQuestion(ICommunicationClient client, Question q)
		{
			this.UpdateCurrentQuestionAndScreenshot(q);

			XSocketsClient xSocketsClient = client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController cs = xSocketsClient.Client as CollaborationController;
			object obj = CreateCollaborationPoseQuestionObject(q);
			XSocketHelper.Send (cs, XSocketHelper.ToTextArgs(cs, obj, "PoseQuestion"));
		}

		/// <summary>
		/// Before queueing a new SetQuestion, a still-queued earlier one takes the newest queued
		/// screenshot. That image is read by reflection from the message property of the anonymous
		/// payload built in UpdateScreenshot(string). The screenshot message is then dropped
		/// because the new SetQuestion carries the image.
		/// </summary>
		public void SetQuestion(Question q)
		{
			// Sometimes the set question will contain a deprecated image. 
			// Check the messages to see if there is an image update message.  If so use that.
			if (this.setQuestionMessageNumber != 0 && this.updateScreenShotMessageNumber != 0) {
				Message imageMessage = this.messageQueue.GetMessage(this.updateScreenShotMessageNumber);
				Message setQuestionMessage = this.messageQueue.GetMessage(this.setQuestionMessageNumber);
				if (imageMessage != null && setQuestionMessage != null) {
					string base64Image = (String)imageMessage.Data.GetType().GetProperty("message").GetValue(imageMessage.Data, null);
					SetQuestionMessage sq = setQuestionMessage.Data as SetQuestionMessage;
					sq.image = base64Image;
				}
			}
			messageQueue.RemoveMessage(this.updateScreenShotMessageNumber);
			this.updateScreenShotMessageNumber = 0;

			// Must run before the object is built, since CreateCollaborationSetQuestionObject
			// embeds lastScreenShotBase64Image set here.
			this.UpdateCurrentQuestionAndScreenshot(q);

			object obj = CreateCollaborationSetQuestionObject(q);

			this.setQuestionMessageNumber = messageQueue.Add(new Message() { Name = "SetQuestion", Data = obj });

			CollaborationController collaborationController = GetCollaborationController();
			if (collaborationController == null)
				return;

				// If the message was sent now it might deadlock the app when it tells the presenter to move
				// to its presenting question state.  Instead keep sending set questions to all clients until
				// it has been enough time that the app has set the presenting question state.  Send the set
				// request.
				if ((DateTime.Now - this.lastMessageTime).TotalMilliseconds > 300) {
					foreach (ICommunicationClient client in new List<ICommunicationClient>(clients)) {
						CollaborationController cc = ((client as XSocketsClient).Client as CollaborationController);
						Message message = GetNextValidMessageInQueue(cc.LastSentMessageNumber);

						if (message != null && message.Number == this.setQuestionMessageNumber) {
							XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "SetQuestion"));
						}
					}
				} else {
					// On the background path, non-fallback clients are sent first, and fallback
					// clients after a further 100 ms; each client is checked against the queue
					// again at send time.
					Task.Factory.StartNew(() => {
													using (var autoreleasePool = new NSAutoreleasePool()) {
														bool fallback = false;

														foreach (XSocketsClient tempClient in new List<ICommunicationClient>(clients)) {

															if (tempClient.IsFallback) {
																fallback = true;
															} else {
															collaborationController = tempClient.Client as CollaborationController;
															Message message = GetNextValidMessageInQueue (collaborationController.LastSentMessageNumber);
				
															if (message != null && message.Number == this.setQuestionMessageNumber) {
																XSocketHelper.Send (collaborationController, XSocketHelper.ToTextArgs(collaborationController, obj, "SetQuestion"));
															}
															}
														}

														if (fallback) {
															System.Threading.Thread.Sleep (100);
															foreach (XSocketsClient tempClient in new List<ICommunicationClient>(clients)) {
																if (tempClient.IsFallback) {
																	collaborationController = tempClient.Client as CollaborationController;
																	Message message = GetNextValidMessageInQueue (collaborationController.LastSentMessageNumber);
				
																	if (message != null && message.Number == this.setQuestionMessageNumber) {
																		XSocketHelper.Send (collaborationController, XSocketHelper.ToTextArgs(collaborationController, obj, "SetQuestion"));
																	}
																}
															}
														}
													}	
												});
				}
		}

		/// <summary>
		/// Direct send to one client without queueing, marking it Busy.
		/// </summary>
		public void SetQuestion(ICommunicationClient client, Question q)
		{
			this.UpdateCurrentQuestionAndScreenshot(q);

			XSocketsClient xSocketsClient = client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController cc = xSocketsClient.Client as CollaborationController;
			object obj = CreateCollaborationSetQuestionObject(q);
			XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "SetQuestion"));
			cc.Busy = true;
		}

		/// <summary>
		/// Copies the question so later changes to the caller's object do not alter
		/// currentQuestion. The screenshot text comes from HighQualityImage as JPEG base64 when
		/// present, otherwise from Base64ImageString.
		/// </summary>
		void UpdateCurrentQuestionAndScreenshot(Question q)
		{
			currentQuestion = Question.FromXElement(q.ToXElement());
			currentQuestion.CopyTransitoryState(q);

			if (q.HighQualityImage != null) {
				string base64Image = Data.ConvertImageToBase64String(q.HighQualityImage, ImageFormat.Jpeg);
				this.lastScreenShotBase64Image = base64Image;
			} else {
				this.lastScreenShotBase64Image = q.Base64ImageString;
			}
		}

		/// <summary>
		/// The message is stamped with NextMessageNumber, the number the queue is about to assign.
		/// </summary>
		object CreateCollaborationSetQuestionObject(Question q)
		{
			SetQuestionMessage message = new SetQuestionMessage(this.messageQueue.NextMessageNumber, q.QuestionID, q.SlideNumber, this.lastScreenShotBase64Image);
			return message;
		}

		/// <summary>
		/// Standards are included as XML text only when there are any. Alternate text is included
		/// only for Anchored questions, as the first entry. answerType is "None" when there is no
		/// advanced answer.
		/// </summary>
		object CreateCollaborationPoseQuestionObject(Question q)
		{
			string standards = String.Empty;

			if (q.Standards.Standards.Count > 0)
				standards = q.Standards.ToXDocument().ToString();

			AdvancedAnswer advAnswer = q.AdvancedAnswer;

			string alternateText = String.Empty;

			if (q.AlternateTextType == TextType.Anchored)
				if (q.AlternateText.Count > 0) 
					alternateText = q.AlternateText[0];

			object obj = new
			{
				messageNumber = this.messageQueue.NextMessageNumber,
				questionID = q.QuestionID,
				slideNumber = q.SlideNumber,
				inputNumber = q.InputNumber,
				type = q.Type.ToString(),
				answerType = (advAnswer != null) ? advAnswer.AnswerType.ToString() : "None",
				points = q.Points,
				time = q.Time,
				alternateText = alternateText,
				demographicGroup = q.DemographicGroup, 
				isSpontaneousQuestion = q.IsSpontaneousQuestion,
				spontaneousQuestionNumber = q.SpontaneousQuestionNumber,
				category = q.Category,
				standards = standards
			};

			return obj;
		}

		/// <summary>
		/// Begins a new session: a new sessionID and an emptied queue, so clients start pulling
		/// from scratch. StartPresentation is sent to every client not marked Busy, and in
		/// anonymous sessions every current client is announced through ClientConnected.
		/// </summary>
		public void StartPresentation(PresentationSettings presentationSettings, BasePresentation presentation, String presenterApplicationName, String presenterApplicationID)
		{
			this.presentationSettings = presentationSettings;
			this.presenterAppName = presenterApplicationName;
			this.presenterAppID = presenterApplicationID;
			this.presentation = presentation;
			this.sessionID = Guid.NewGuid();
			this.messageQueue.Clear();

			CollaborationController collaborationController = GetCollaborationController();
			if (collaborationController == null)
				return;

			object obj = CreateStartPresentationObject(presentationSettings, presentation, presenterAppName, presenterAppID, this.sessionID);

			this.lastMessageTime = DateTime.Now;
			foreach (ICommunicationClient client in new List<ICommunicationClient>(Clients)) {
				CollaborationController cc = ((client as XSocketsClient).Client as CollaborationController);
				if (!cc.Busy) {
					XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "StartPresentation"));
				}
			}

			if (presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.Anonymous) {
				foreach (ICommunicationClient client in new List<ICommunicationClient>(Clients)) {
					ClientConnectedEventArgs ccea = new ClientConnectedEventArgs (client);
					OnClientConnected (ccea);
				}
			}

		}

		/// <summary>
		/// Updates the stored settings but keeps the current sessionID, so a late joiner receives
		/// the running session's ID.
		/// </summary>
		public void StartPresentation(ICommunicationClient client, PresentationSettings presentationSettings, BasePresentation presentation, String presenterApplicationName, String presenterApplicationID)
		{
			this.presentationSettings = presentationSettings;
			this.presenterAppName = presenterApplicationName;
			this.presenterAppID = presenterApplicationID;
			this.presentation = presentation;

			XSocketsClient xSocketsClient = client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController cs = xSocketsClient.Client as CollaborationController;
			object obj = CreateStartPresentationObject(presentationSettings, presentation, presenterAppName, presenterAppID, this.sessionID);
			XSocketHelper.Send (cs, obj, "StartPresentation");
		}

		/// <summary>
		/// Writes the screen size back into the settings when either canvas dimension is 0. For
		/// example, 0 by 768 on a 1440 by 900 screen becomes 1440 by 900 for both this and later
		/// sessions. identified is true for every participant list type except Anonymous.
		/// </summary>
		object CreateStartPresentationObject(PresentationSettings presentationSettings,  BasePresentation presentation, String presenterAppName, String presenterAppID, Guid sessionID)
		{
			if (presentationSettings.HardwareSettings.CollaborationCanvasWidth == 0 || presentationSettings.HardwareSettings.CollaborationCanvasHeight == 0) {
				presentationSettings.HardwareSettings.CollaborationCanvasWidth = this.screenWidth;
				presentationSettings.HardwareSettings.CollaborationCanvasHeight = this.screenHeight;
			}

			object obj = new
			{
				settings = new
				{
					presentationTitle = (presentation != null) ? presentation.ActivityName : String.Empty,
					allowChangedAnswers = presentationSettings.SessionSettings.AllowChangedAnswers,
					useFeedback = presentationSettings.SessionSettings.UseFeedback,
					identified = (!(presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.Anonymous)),
					sessionWidth = presentationSettings.HardwareSettings.CollaborationCanvasWidth,
					sessionHeight = presentationSettings.HardwareSettings.CollaborationCanvasHeight,
					collaborationObjectDataFormat = presentationSettings.HardwareSettings.CollaborationObjectDataFormat,
					presenterAppName  = presenterAppName,
					presenterAppID = presenterAppID.ToString(),
					sessionID = sessionID
				}
			};

			return obj;
		}

		/// <summary>
		/// Clears the session state and message numbers and re-enables logins. EndPresentation goes
		/// directly to every client without queueing, and a one-shot 2-second timer then closes
		/// them.
		/// </summary>
		public void EndPresentation()
		{
			this.lastScreenShotBase64Image = String.Empty;
			this.presentationSettings = null;
			this.currentQuestion = null;
			this.presenterAppName = String.Empty;
			this.presenterAppID = String.Empty;
			this.sessionID = Guid.Empty;
			this.poseQuestionMessageNumber = 0;
			this.pauseQuestionMessageNumber = 0;
			this.updateScreenShotMessageNumber = 0;
			this.setQuestionMessageNumber = 0;

			this.ClientLoginsDisabled = false;

			object obj = new { messageNumber = this.messageQueue.NextMessageNumber };
			foreach (ICommunicationClient client in new List<ICommunicationClient>(clients)) {
				CollaborationController cc = ((client as XSocketsClient).Client as CollaborationController);
				XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "EndPresentation"));
			}

			this.endPresentationARE = new AutoResetEvent(false);
			endPresentationTimer = new Timer(new TimerCallback(endPresentationTimer_tick), this, 2000, Timeout.Infinite);
		}

		void endPresentationTimer_tick (object state)
		{
			EndPresentationTimerFired();

		}

		/// <summary>
		/// Closes every client's controller from a copy of the list, empties the list, then sets
		/// the event that the finalizer waits on.
		/// </summary>
		public void EndPresentationTimerFired()
		{
			endPresentationTimer.Dispose();
			endPresentationTimer = null;

			List<ICommunicationClient> clientsToClose = new List<ICommunicationClient>(Clients);

			foreach (XSocketsClient client in clientsToClose) {
				client.Client.Close ();
			}

			clients.Clear();

			endPresentationARE.Set();
		}

		/// <summary>
		/// Clearing poseTime hides any queued PoseQuestion from later pulls. The PauseQuestion is
		/// queued and pushed to every client for which it is the next valid message.
		/// </summary>
		public void PauseQuestion()
		{
			this.poseTime = DateTime.MinValue;
			this.lastMessageTime = DateTime.Now;

			object obj = new { messageNumber = this.messageQueue.NextMessageNumber };
			this.pauseQuestionMessageNumber = messageQueue.Add(new Message() { Name = "PauseQuestion", Data = obj });

			CollaborationController collaborationController = GetCollaborationController();
			if (collaborationController == null)
				return;

			foreach (ICommunicationClient client in new List<ICommunicationClient>(clients)) {
				CollaborationController cc = ((client as XSocketsClient).Client as CollaborationController);
				Message message = GetNextValidMessageInQueue(cc.LastSentMessageNumber);
				if (message != null && message.Number == this.pauseQuestionMessageNumber) {
					XSocketHelper.Send (cc, XSocketHelper.ToTextArgs(cc, obj, "PauseQuestion"));
				}
			}
		}

		/// <summary>
		/// Records the RemoteID on the controller, which is later written into pull-request logs,
		/// then sends the result on a background task with a 500 ms delay for fallback clients.
		/// </summary>
		public void SendLoginResult(ClientConnectedEventArgs e)
		{
			XSocketsClient xSocketsClient = e.Client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			object obj = new { loginResult = e.LoginResult, participantID = e.ParticipantID, remoteID = e.RemoteID, testNumber = e.TestNumber };

			collaborationController.RemoteID = e.RemoteID;

			Task.Factory.StartNew(() => { 
				using (var autoreleasePool = new NSAutoreleasePool()) {
					if (xSocketsClient.IsFallback) {
						System.Threading.Thread.Sleep(500);
					}
					XSocketHelper.Send (collaborationController, obj, "LoginResult");
				}
			});
		}

		/// <summary>
		/// Refuses an already admitted client with reason ClientLimit, after 2 seconds for fallback
		/// clients; it does not remove the client from clients.
		/// </summary>
		public void SendConnectionRefusedMessage(ClientConnectedEventArgs e)
		{
			XSocketsClient xSocketsClient = e.Client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			Task.Factory.StartNew(() => { 
                      using (var autoreleasePool = new NSAutoreleasePool()) {
					        if (xSocketsClient.IsFallback) {
				        				System.Threading.Thread.Sleep(2000);
					        }
							XSocketHelper.Send(collaborationController, new { reason = "ClientLimit", clientLimit = this.clientLimit }, "ConnectionRefused");
                      }
			});
		}

		/// <summary>
		/// Sent directly to the answering client without queueing; a non-XSocketsClient is ignored.
		/// </summary>
		public void SendAnswerResponse(ClientAnswerResponse clientAnswerResponse)
		{
			XSocketsClient xSocketsClient = clientAnswerResponse.Client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			object obj = new { feedback = clientAnswerResponse.Feedback, status = clientAnswerResponse.AnswerStatus, points = clientAnswerResponse.Points };

			XSocketHelper.Send (collaborationController, obj, "AnswerResponse");
		}

		public void ClearHelpRequest(List<ICommunicationClient> clientsToClear)
		{
			foreach (ICommunicationClient client in clientsToClear) {
				XSocketsClient xSocketsClient = client as XSocketsClient;

				// A client that is not an XSocketsClient is skipped.
				if (xSocketsClient == null)
					continue;

				CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
				XSocketHelper.Send (collaborationController, null, "ClearHelp");			
			}
		}

		/// <summary>
		/// An unknown ID or a client of another type does nothing; otherwise the client gets
		/// UpdateCollaborationStatus with the flag.
		/// </summary>
		public void UpdateParticipantCollaborationStatus(String communicationClientID, bool isCollaborating)
		{
			ICommunicationClient client = GetCommunicationClientWithID(communicationClientID);

			if (client == null)
				return;

			XSocketsClient xSocketsClient = client as XSocketsClient;

			if (xSocketsClient == null)
				return;

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			XSocketHelper.Send (collaborationController, new { isCollaborating = isCollaborating }, "UpdateCollaborationStatus");
		}


	}
}
