/*
 * Contract for a server that hosts communication clients, with a login switch and a client limit.
 * Connect, disconnect and reconnect are reported through one shared delegate type. Other calls
 * push screenshots, questions, presentations and help-request clearing to clients.
 */
using System.Collections.Generic;
using System.Drawing;
using Lorvator.Collaboration;

namespace CyveBex
{
	public interface ICommunicationServer
	{
		#region Properties

		List<ICommunicationClient> Clients { get; }

		bool ClientLoginsDisabled { get; set; }

		int ClientLimit { get; set; }
		#endregion

		#region Public Events

		event ClientConnectedHandler ClientConnected;

		event ClientConnectedHandler ClientDisconnected;

		event ClientConnectedHandler ClientReconnected;

		event CollaborationEventHandler CollaborationEvent;

		#endregion

		#region Public Functions

		void Start();

		void Stop();

		void UpdateScreenshot(Image image);

		/// <summary>
		/// Overload that takes an image already encoded as a base64 string, instead of an Image.
		/// </summary>
		void UpdateScreenshot(string base64Image);

		void SetQuestion(Lorvator.Data.Question q);

		void StartPresentation(Lorvator.Data.PresentationSettings presentationSettings, Lorvator.Data.BasePresentation presentation, string presenterApplicationName, string presenterApplicationID);
		void EndPresentation();
		void SendLoginResult(ClientConnectedEventArgs e);
		void SendConnectionRefusedMessage(ClientConnectedEventArgs e);
		void PoseQuestion(Lorvator.Data.Question q);
		void PauseQuestion();
		void SendAnswerResponse(ClientAnswerResponse clientAnswerResponse);
		void ClearHelpRequest(List<ICommunicationClient> clientsToClear);

		void UpdateParticipantCollaborationStatus(string communicationClientID, bool isCollaborating);
		#endregion
	}
}
