/*
 * This is a socket controller that turns calls from connected clients into collaboration commands
 * for the host. Annotation shapes, answers, joins, help requests and next-message requests are
 * each wrapped in a CollaborationEventArgs with a CollaborationCommand and an optional value, then
 * raised through CollaborationEvent. The presenter and client message methods do not raise events:
 * they relay their payload straight to other connections. Opening a connection starts a heartbeat
 * that can close it, and closing it detaches most of the handlers the constructor attached.
 */
using XSockets.Core.Common.Socket.Event.Interface;
using XSockets.Core.XSocket;
using Lorvator.Logging;
using Lorvator.Collaboration;
using XSockets.Core.XSocket.Helpers;
using XSockets.Core.Common.Socket.Event.Arguments;

namespace CyveBex
{
	public class CollaborationController : XSocketController
	{
		#region Member Fields
		/// <summary>
		/// Read and written only through Busy, which takes lockObject for each get and set.
		/// </summary>
		bool _busy = false;

		private readonly object lockObject = new object();

		short _remoteID;

		int _lastSentMessageNumber = 0;
		#endregion

		#region Constructors
		public CollaborationController()
		{
			OnOpen += CollaborationController_OnOpen;
			OnReopen += CollaborationController_OnReopen;

			OnError += CollaborationController_OnError;
			OnClose += CollaborationController_OnClose;
		}
		#endregion

		#region - Properties

		public int LastSentMessageNumber
		{
			get { return _lastSentMessageNumber; }
			set { _lastSentMessageNumber = value; }
		}

		public bool Busy
		{
			get
			{
				lock (lockObject)
				{
					return _busy;
				}
			}

			set
			{
				lock (lockObject)
				{
					_busy = value;
				}
			}
		}

		public short RemoteID
		{
			get { return _remoteID; }
			set { _remoteID = value; }
		}
		#endregion

		#region Public Events

		void CollaborationController_OnReopen(object sender, OnClientConnectArgs e)
		{
			Trace.WriteLine("CollaborationController_OnReopen: " + e.Controller.ClientGuid);
			Trace.WriteLine(e.Controller.ToString());
		}

		void CollaborationController_OnClose(object sender, OnClientDisconnectArgs e)
		{
			Trace.WriteLine("CollaborationController_OnClose: " + e.Controller.ClientGuid);

			OnOpen -= CollaborationController_OnOpen;
			OnError -= CollaborationController_OnError;
			OnClose -= CollaborationController_OnClose;
		}

		void CollaborationController_OnOpen(object sender, OnClientConnectArgs e)
		{
			Trace.WriteLine("CollaborationController_OnOpen: " + e.Controller.ClientGuid);
			Trace.WriteLine(e.Controller.ToString());
			// Starts a ping loop for this connection with the default 30000 ms interval; the loop
			// closes the connection if a ping is still unanswered at the next tick.
			this.Heartbeat();
		}

		void CollaborationController_OnError(object sender, OnErrorArgs e)
		{
			Trace.WriteLine(e.ToString());
		}

		public void ready()
		{
			Trace.WriteLine("CollaborationController ready");
			// Ready is raised with a null Value, so subscribers cannot assume Value is set for
			// every command.
			SendCollaborationCommandEvent(CollaborationCommand.Ready, null);
		}
		#endregion

		#region Collaboration Events

		public event CollaborationEventHandler CollaborationEvent;

		/// <summary>
		/// Subscribers get this controller as the sender. With no subscriber attached, the command
		/// is dropped silently.
		/// </summary>
		protected virtual void OnCollaborationEvent(CollaborationEventArgs e)
		{
			if (CollaborationEvent != null)
				CollaborationEvent(this, e);
		}
		#endregion

		#region Public Functions
		public XSocketsServer Server { get; set; }

		public void presenterMessage(object message)
		{
			// The payload is wrapped as an object with a single message property and sent under
			// the presenterMessage topic to every client except the caller.
			XSocketHelper.SendToAllExceptMe(this, new { message }, "presenterMessage");
		}
		public void presenterdeleteMessage(object message)
		{
			XSocketHelper.SendToAllExceptMe(this, new { message }, "presenterdeleteMessage");
		}
		public void clientMessage(object message)
		{
			// Unlike the presenter methods, this sends the message to every client, including the
			// caller.
			XSocketHelper.SendToAll(this, new { message }, "clientMessage");
		}
		#endregion

		#region Client Messages

		/// <summary>
		/// Each annotation method forwards its argument unchanged as the Value of an
		/// AnnotationObjectReceived command. Subscribers therefore tell shapes apart by the runtime
		/// type of Value.
		/// </summary>
		public void annotationRectangle(AnnotationRectangle rectangle)
		{
			SendAnnotationObjectReceivedEvent(rectangle);
		}

		public void annotationCircle(AnnotationCircle circle)
		{
			SendAnnotationObjectReceivedEvent(circle);
		}

		public void annotationLine(AnnotationLine line)
		{
			SendAnnotationObjectReceivedEvent(line);
		}

		public void annotationImage(AnnotationObject image)
		{
			SendAnnotationObjectReceivedEvent(image);
		}

		public void annotationHighlighter(PathObject highlighter)
		{
			SendAnnotationObjectReceivedEvent(highlighter);
		}

		public void annotationPenStrokes(AnnotationPenStrokes penStrokes)
		{
			SendAnnotationObjectReceivedEvent(penStrokes);
		}

		public void answer(ClientAnswerRaw clientAnswerRaw)
		{
			// Nil answers break JSON serialization
			if (clientAnswerRaw.Answer == null)
				clientAnswerRaw.Answer = string.Empty;
			// ClientAnswer is built only after a null Answer has been replaced, so it always sees
			// a string.
			ClientAnswer e = new ClientAnswer(clientAnswerRaw);
			SendCollaborationCommandEvent(CollaborationCommand.Answer, e);
		}

		public void join(ClientJoinRaw clientJoinRaw)
		{
			ClientJoin e = new ClientJoin(clientJoinRaw);
			SendCollaborationCommandEvent(CollaborationCommand.Join, e);
		}

		public void requestHelp()
		{
			// requestHelp and clearHelp build the same ClientHelp type. They differ only in
			// NeedHelp and in the command raised.
			ClientHelp e = new ClientHelp();
			e.NeedHelp = true;
			SendCollaborationCommandEvent(CollaborationCommand.HelpRequest, e);
		}

		public void clearHelp()
		{
			ClientHelp e = new ClientHelp();
			e.NeedHelp = false;
			SendCollaborationCommandEvent(CollaborationCommand.ClearHelp, e);
		}

		public void nextMessage(NextClientMessageRaw nextClientMessageRaw)
		{
			NextClientMessage e = new NextClientMessage(nextClientMessageRaw);
			SendCollaborationCommandEvent(CollaborationCommand.NextClientMessage, e);
		}

		public void ping(string data)
		{
			// Replies only to the calling connection, echoing data under the pong topic. This
			// application-level ping is separate from the protocol ping that Heartbeat sends.
			XSocketHelper.Send (this, new { data }, "pong");
		}
		#endregion

		#region Private Functions

		private void SendAnnotationObjectReceivedEvent(object annotationObject)
		{
			SendCollaborationCommandEvent(CollaborationCommand.AnnotationObjectReceived, annotationObject);
		}

		private void SendCollaborationCommandEvent(CollaborationCommand command, object commandValue)
		{
			// The event runs its subscribers synchronously on the calling thread, so an exception
			// in a handler surfaces inside the client's call.
			CollaborationEventArgs e = new CollaborationEventArgs();
			e.Command = command;
			e.Value = commandValue;
			OnCollaborationEvent(e);
		}
		#endregion

		#region XSocketController Overrides

		/// <summary>
		/// Base handler of textual messages from client.
		/// </summary>
		/// <param name="textArgs"></param>
		public override void OnMessage(ITextArgs textArgs)
		{
			// The same text args are rebroadcast to every client, including the sender.
			Trace.WriteLine("Unhandled message in CollaborationController: " + textArgs.data);
			XSocketHelper.SendToAll(this, textArgs);
		}

		/// <summary>
		/// Base handler of binary messages from client.
		/// </summary>
		/// <param name="binaryArgs"></param>
		public override void OnMessage(IBinaryArgs binaryArgs)
		{
			// The base handler runs before the message is logged.
			base.OnMessage(binaryArgs);
			Trace.WriteLine("Unhandled binary message in CollaborationController: " + binaryArgs.data);
		}
		#endregion
	}
}
