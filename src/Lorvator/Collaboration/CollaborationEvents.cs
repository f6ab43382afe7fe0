using System;

namespace Lorvator.Collaboration
{
	public enum CollaborationCommand
	{
		Ready,
		NextClientMessage,
		Answer,
		Join,
		HelpRequest,
		ClearHelp,
		AnnotationObjectReceived
	}

	public delegate void CollaborationEventHandler(object sender, CollaborationEventArgs e);

	public class CollaborationEventArgs : EventArgs
	{
		public CollaborationCommand Command { get; set; }

		public object Value { get; set; }
	}

	public delegate void ClientConnectedHandler(object sender, ClientConnectedEventArgs e);

	public class ClientConnectedEventArgs : EventArgs
	{
		public ClientConnectedEventArgs(ICommunicationClient client)
		{
			Client = client;
		}

		public ICommunicationClient Client { get; private set; }

		public short RemoteID { get; set; }

		public bool LoginResult { get; set; }

		public string ParticipantID { get; set; }

		public int TestNumber { get; set; }
	}

	/// <summary>
	/// A participant as the presenter application sees it.
	/// </summary>
	public interface ICommunicationClient
	{
		string UniqueID { get; }

		string Name { get; set; }

		bool IsFallback { get; }
	}

	/// <summary>
	/// A participant's message; the server sets the participant that sent it.
	/// </summary>
	public interface ICommunicationClientMessage
	{
		ICommunicationClient Client { get; set; }
	}

	/// <summary>
	/// The presenter application's reply to one participant's answer.
	/// </summary>
	public class ClientAnswerResponse
	{
		public ICommunicationClient Client { get; set; }

		public string Feedback { get; set; }

		public string AnswerStatus { get; set; }

		public int Points { get; set; }
	}
}
