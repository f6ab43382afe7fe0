/*
 * Runs the collaboration server end to end, with participants talking to it over web sockets on
 * its port. ServerTest supplies the Server, the Port, StartPresentation and the collections of
 * raised events that Take reads. Broadcasts are numbered in a per-session queue, and a participant
 * catches up by sending nextMessage with the last number it saw. Calls that take one client send
 * to it directly, outside the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Lorvator.Collaboration;
using Lorvator.Data;
using Lorvator.Data.Answers;
using Lorvator.Shared;
using MonoMac.AppKit;
using MonoMac.Foundation;
using Xunit;

namespace CyveBex.Tests
{
	public class ReadyTests : ServerTest
	{
		[Fact]
		public void ReadyWithoutPresentationGetsNoPresentation()
		{
			// With no presentation running, ready still gets the language, then NoPresentation,
			// and the participant is not added to Server.Clients.
			using (var participant = new Participant(Port)) {
				participant.Send("ready");
				Assert.Equal("en-us", (string)participant.Receive("SetLanguage")["language"]);
				participant.Receive("NoPresentation");
				Assert.Empty(Server.Clients);
			}
		}

		[Fact]
		public void ReadyRefusesStaleSessionAndDisabledLogins()
		{
			StartPresentation();
			// A SessionID that does not match the running session, sent with a RemoteID, is
			// refused with reason SessionHasEnded.
			using (var stale = new Participant(Port, "?SessionID=" + Guid.NewGuid() + "&RemoteID=3")) {
				stale.Send("ready");
				Assert.Equal("SessionHasEnded", (string)stale.Receive("ConnectionRefused")["reason"]);
			}

			// With logins disabled a new participant is refused as ClientLimit, and the current
			// limit (here 5) is sent along.
			Server.ClientLoginsDisabled = true;
			Server.ClientLimit = 5;
			using (var late = new Participant(Port)) {
				late.Send("ready");
				var refusal = late.Receive("ConnectionRefused");
				Assert.Equal("ClientLimit", (string)refusal["reason"]);
				Assert.Equal(5, (int)refusal["clientLimit"]);
			}
			Assert.Empty(Server.Clients);
		}

		[Fact]
		public void ReadyAddsAnonymousJoinsAndReconnects()
		{
			StartPresentation();
			string sessionID;
			using (var first = new Participant(Port)) {
				sessionID = (string)first.Ready()["sessionID"];
				Assert.Same(Server.Clients.Single(), Take(Connected).Client);
			}
			Take(Disconnected);

			// The current session without a RemoteID is a fresh join.
			using (var back = new Participant(Port, "?SessionID=" + sessionID)) {
				Assert.Equal(sessionID, (string)back.Ready()["sessionID"]);
				Assert.Same(Server.Clients.Single(), Take(Connected).Client);
			}
			Take(Disconnected);

			// Logins are disabled, yet the current SessionID plus a RemoteID is admitted as a
			// reconnect: Reconnected carries RemoteID 12 and no Connected is raised.
			Server.ClientLoginsDisabled = true;
			using (var reconnect = new Participant(Port, "?SessionID=" + sessionID + "&RemoteID=12")) {
				reconnect.Ready();
				var reconnected = Take(Reconnected);
				Assert.Equal(12, reconnected.RemoteID);
				Assert.Same(Server.Clients.Single(), reconnected.Client);
			}
			Assert.Empty(Connected);
		}

		[Fact]
		public void ReadyInIdentifiedSessionRaisesNoClientConnected()
		{
			// In an identified session ready reports identified and adds the client, but Connected
			// stays empty for 500 ms.
			StartPresentation(ParticipantListType.Identified);
			using (var participant = new Participant(Port)) {
				Assert.True((bool)participant.Ready()["identified"]);
				Assert.Single(Server.Clients);
				Assert.False(Connected.TryTake(out _, 500));
			}
		}

		[Fact]
		public void FallbackParticipantGetsRepliesAfterTheDelays()
		{
			StartPresentation();
			// A fallback participant's replies are held back: SetLanguage comes about 2 s after
			// ready and StartPresentation about 2.4 s after it; the 50 ms margins absorb timer
			// jitter.
			using (var fallback = new Participant(Port, "?isFallback=true")) {
				var watch = Stopwatch.StartNew();
				fallback.Send("ready");
				Assert.Equal("SetLanguage", (string)fallback.Next()["event"]);
				Assert.True(watch.ElapsedMilliseconds >= 1950);
				Assert.Equal("StartPresentation", (string)fallback.Next()["event"]);
				Assert.True(watch.ElapsedMilliseconds >= 2350);
			}
		}
	}

	public class PresentationTests : ServerTest
	{
		[Fact]
		public void StartPresentationRestartsTheSessionForAllOrResendsToOne()
		{
			StartPresentation();
			using (var a = new Participant(Port))
			using (var b = new Participant(Port)) {
				string sessionID = (string)a.Ready()["sessionID"];
				b.Ready();
				Take(Connected);
				Take(Connected);
				Server.PoseQuestion(Question(1));
				a.Receive("PoseQuestion");
				b.Receive("PoseQuestion");

				// The main screen is resized and the change posted, so the restarted settings
				// report a 1280 by 720 session.
				NSScreen.MainScreen.Frame = new RectangleF(0, 0, 1280, 720);
				NSNotificationCenter.DefaultCenter.PostNotificationName("NSApplicationDidChangeScreenParametersNotification");
				var settings = Settings();
				// Without a client argument StartPresentation restarts for everyone: a new
				// sessionID goes to both participants, and each raises Connected again as a
				// distinct client.
				Server.StartPresentation(settings, null, "Presenter", "7");
				var restarted = a.Receive("StartPresentation")["settings"];
				Assert.NotEqual(sessionID, (string)restarted["sessionID"]);
				Assert.Equal(1280, (int)restarted["sessionWidth"]);
				Assert.Equal(720, (int)restarted["sessionHeight"]);
				Assert.Equal((string)restarted["sessionID"], (string)b.Receive("StartPresentation")["settings"]["sessionID"]);
				Assert.Equal(2, new[] { Take(Connected).Client, Take(Connected).Client }.Distinct().Count());

				// The queue starts again at 1.
				Server.PoseQuestion(Question(2));
				Assert.Equal(1, (int)a.Receive("PoseQuestion")["messageNumber"]);
				b.Receive("PoseQuestion");

				// The per-client overload resends the current settings to the first client only;
				// b's next frame being pong shows it got nothing.
				Server.StartPresentation(Server.Clients[0], settings, null, "Presenter", "7");
				Assert.Equal((string)restarted["sessionID"], (string)a.Receive("StartPresentation")["settings"]["sessionID"]);
				b.Send("ping", "b");
				Assert.Equal("pong", (string)b.Next()["event"]);
			}
		}

		[Fact]
		public void PoseQuestionGoesToCaughtUpParticipantsAndPauseFollows()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				// The Empty-type question takes no queue number, since the TrueFalse question
				// posed next is message 1.
				Server.PoseQuestion(Question(4, QuestionType.Empty));
				var question = Question(5, QuestionType.TrueFalse);
				question.AlternateTextType = TextType.Anchored;
				question.AlternateText.Add("Yes or no?");
				question.Standards.Standards.Add("S1");
				question.AdvancedAnswer = new AdvancedAnswer { AnswerType = "Ranking" };
				Server.PoseQuestion(question);

				// The pose carries the type as its enum name, the alternate text as plain text and
				// the standards as XML.
				var pose = a.Receive("PoseQuestion");
				Assert.Equal(1, (int)pose["messageNumber"]);
				Assert.Equal(5, (int)pose["questionID"]);
				Assert.Equal("TrueFalse", (string)pose["type"]);
				Assert.Equal("Ranking", (string)pose["answerType"]);
				Assert.Equal("Yes or no?", (string)pose["alternateText"]);
				Assert.Contains("<Standard>S1</Standard>", (string)pose["standards"]);

				// A pose sent to one client skips the queue, so the following pause is message 2,
				// right after question 5.
				Server.PoseQuestion(Server.Clients[0], Question(6));
				Assert.Equal(6, (int)a.Receive("PoseQuestion")["questionID"]);

				Server.PauseQuestion();
				Assert.Equal(2, (int)a.Receive("PauseQuestion")["messageNumber"]);
			}
		}

		[Fact]
		public void SetQuestionReachesParticipantsNowOrAfterAPose()
		{
			StartPresentation();
			using (var a = new Participant(Port))
			using (var fallback = new Participant(Port, "?isFallback=true")) {
				a.Ready();
				fallback.Ready();

				// SetQuestion with no pose pending reaches both participants at once, regular and
				// fallback alike, and nothing else is queued after message 1.
				Server.SetQuestion(Question(1));
				foreach (var participant in new[] { a, fallback }) {
					Assert.Equal(1, (int)participant.Receive("SetQuestion")["questionID"]);
					participant.Send("nextMessage", new { PreviousMessageNumber = 1 });
					participant.Receive("noMoreMessages");
				}

				Server.PoseQuestion(Question(2));
				// After a pose, SetQuestion is not pushed; each participant gets it as queued
				// message 3 once it asks for what follows 2.
				Server.SetQuestion(Question(3));
				foreach (var participant in new[] { a, fallback }) {
					Assert.Equal(2, (int)participant.Receive("PoseQuestion")["messageNumber"]);
					participant.Send("nextMessage", new { PreviousMessageNumber = 2 });
					var set = participant.Receive("SetQuestion");
					Assert.Equal(3, (int)set["questionID"]);
					Assert.Equal(3, (int)set["messageNumber"]);
				}

				Server.SetQuestion(Server.Clients[0], Question(4));
				Assert.Equal(4, (int)a.Receive("SetQuestion")["questionID"]);
			}
		}

		[Fact]
		public void SetQuestionTakesTheImageOfANewerScreenshot()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				Server.SetQuestion(Question(1));
				a.Receive("SetQuestion");
				// The screenshot sent after a queued SetQuestion is attached to it, so replaying
				// from 0 returns SetQuestion 1 carrying that image.
				string image = Data.ConvertImageToBase64String(new Bitmap(8, 8), ImageFormat.Jpeg);
				Server.UpdateScreenshot(image);
				Server.SetQuestion(Question(2));

				a.Send("nextMessage", new { PreviousMessageNumber = 0 });
				var first = a.Receive("SetQuestion");
				Assert.Equal(1, (int)first["messageNumber"]);
				Assert.Equal(image, (string)first["image"]);
			}
		}

		[Fact]
		public void UpdateScreenshotSendsJpegAndKeepsOneQueued()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				// The Bitmap overload sends the picture as base64 JPEG, keeping its 40 by 30 size.
				Server.UpdateScreenshot(new Bitmap(40, 30));
				var shot = a.Receive("UpdateScreenShot");
				Assert.Equal(1, (int)shot["messageNumber"]);
				using (var image = Data.ConvertBase64ToImage((string)shot["message"])) {
					Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
					Assert.Equal(new Size(40, 30), image.Size);
				}

				// Only one screenshot is kept in the queue: replaying from 0 now starts at
				// screenshot 2, "second", and number 1 is gone.
				Server.UpdateScreenshot("second");
				a.Send("nextMessage", new { PreviousMessageNumber = 0 });
				var replaced = a.Receive("UpdateScreenShot");
				Assert.Equal(2, (int)replaced["messageNumber"]);
				Assert.Equal("second", (string)replaced["message"]);

				Server.UpdateScreenshot(Server.Clients[0], "third");
				Assert.Equal("third", (string)a.Receive("UpdateScreenShot")["message"]);
			}
		}

		[Fact]
		public void NextMessageGivesQueuedMessagesAndSkipsPausedPose()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				Server.PoseQuestion(Question(1));
				a.Receive("PoseQuestion");

				// Replaying from 0 returns pose 1, and asking after 1 returns noMoreMessages.
				a.Send("nextMessage", new { PreviousMessageNumber = 0 });
				Assert.Equal(1, (int)a.Receive("PoseQuestion")["questionID"]);
				a.Send("nextMessage", new { PreviousMessageNumber = 1 });
				a.Receive("noMoreMessages");

				Server.PauseQuestion();
				a.Receive("PauseQuestion");
				// Once paused, the pose is skipped on replay, and the first message after 0 is the
				// pause, number 2.
				a.Send("nextMessage", new { PreviousMessageNumber = 0 });
				Assert.Equal(2, (int)a.Next()["data"]["messageNumber"]);
			}
		}
	}

	public class ParticipantTests : ServerTest
	{
		/// <summary>
		/// A client the server never saw, passed to ClearHelpRequest to show that such clients are
		/// ignored.
		/// </summary>
		class OtherClient : ICommunicationClient
		{
			public string UniqueID { get { return "other"; } }
			public string Name { get; set; }
			public bool IsFallback { get { return false; } }
		}

		[Fact]
		public void ServesParticipantsOnLoopbackUntilStopped()
		{
			StartPresentation();
			using (var participant = new Participant(Port)) {
				Assert.Equal("Quiz", (string)participant.Ready()["presentationTitle"]);

				// Stop closes open sockets, and new connections to the port fail.
				Server.Stop();

				Assert.Equal("closed", (string)participant.Next()["event"]);
				Assert.ThrowsAny<Exception>(() => new Participant(Port));
			}
		}

		[Fact]
		public void AnswerIsRaisedWithClientAndResponseTime()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				// An answer with no question posed is still raised, with a null answer turned into
				// an empty string and a response time of 0.
				a.Send("answer", new { Answer = (string)null });
				var unposed = Take(Events);
				Assert.Equal(CollaborationCommand.Answer, unposed.Command);
				Assert.Equal(string.Empty, ((ClientAnswer)unposed.Value).Answer);
				Assert.Equal(0, ((ClientAnswer)unposed.Value).ResponseTime);
				Assert.Same(Server.Clients.Single(), ((ClientAnswer)unposed.Value).Client);

				Server.PoseQuestion(Question(1));
				a.Receive("PoseQuestion");
				// The 100 ms sleep after the pose makes the measured response time at least 0.1
				// seconds.
				Thread.Sleep(100);
				a.Send("answer", new { Answer = "B" });
				var answer = (ClientAnswer)Take(Events).Value;
				Assert.Equal("B", answer.Answer);
				Assert.True(answer.ResponseTime >= 0.1f);

				Server.SendAnswerResponse(new ClientAnswerResponse { Client = answer.Client, Feedback = "Right", AnswerStatus = "Correct", Points = 10 });
				var response = a.Receive("AnswerResponse");
				Assert.Equal("Right", (string)response["feedback"]);
				Assert.Equal("Correct", (string)response["status"]);
				Assert.Equal(10, (int)response["points"]);
			}
		}

		[Fact]
		public void JoinNamesTheClientAndLoginResultRecordsRemoteID()
		{
			StartPresentation(ParticipantListType.Identified);
			using (var a = new Participant(Port)) {
				a.Ready();
				a.Send("join", new { Name = "Ada" });
				var joined = Take(Events);
				Assert.Equal(CollaborationCommand.Join, joined.Command);
				var client = ((ClientJoin)joined.Value).Client;
				Assert.Equal("Ada", client.Name);

				// The login result is sent to that client, and its RemoteID is also stored on the
				// client's CollaborationController.
				Server.SendLoginResult(new ClientConnectedEventArgs(client) { LoginResult = true, ParticipantID = "P1", RemoteID = 9, TestNumber = 2 });
				var login = a.Receive("LoginResult");
				Assert.True((bool)login["loginResult"]);
				Assert.Equal("P1", (string)login["participantID"]);
				Assert.Equal(9, (int)login["remoteID"]);
				Assert.Equal(2, (int)login["testNumber"]);
				Assert.Equal(9, ((CollaborationController)((XSocketsClient)client).Client).RemoteID);

				// Refusing with otherwise empty event args still gives the reason ClientLimit.
				Server.SendConnectionRefusedMessage(new ClientConnectedEventArgs(client));
				Assert.Equal("ClientLimit", (string)a.Receive("ConnectionRefused")["reason"]);
			}
		}

		[Fact]
		public void HelpRequestsAreRaisedAndClearedForTheNamedClients()
		{
			StartPresentation();
			using (var a = new Participant(Port))
			using (var b = new Participant(Port)) {
				a.Ready();
				b.Ready();
				a.Send("requestHelp");
				var request = Take(Events);
				Assert.Equal(CollaborationCommand.HelpRequest, request.Command);
				Assert.True(((ClientHelp)request.Value).NeedHelp);
				Assert.Same(Server.Clients[0], ((ClientHelp)request.Value).Client);
				a.Send("clearHelp");
				var clear = Take(Events);
				Assert.Equal(CollaborationCommand.ClearHelp, clear.Command);
				Assert.False(((ClientHelp)clear.Value).NeedHelp);

				// ClearHelp goes only to the listed clients that are connected, so b gets it, a
				// does not (its next frame is pong), and the unknown client is skipped.
				Server.ClearHelpRequest(new List<ICommunicationClient> { new OtherClient(), Server.Clients[1] });
				b.Receive("ClearHelp");
				a.Send("ping", "a");
				Assert.Equal("pong", (string)a.Next()["event"]);
			}
		}

		[Fact]
		public void AnnotationsAreRaisedWithTheirObjects()
		{
			using (var a = new Participant(Port)) {
				// Each annotation event maps to its own type; images come back as the base
				// AnnotationObject and highlighter strokes as PathObject. The same payload is sent
				// for each, and pen strokes keep its point list.
				var kinds = new Dictionary<string, Type> {
					{ "annotationRectangle", typeof(AnnotationRectangle) },
					{ "annotationCircle", typeof(AnnotationCircle) },
					{ "annotationLine", typeof(AnnotationLine) },
					{ "annotationImage", typeof(AnnotationObject) },
					{ "annotationHighlighter", typeof(PathObject) },
					{ "annotationPenStrokes", typeof(AnnotationPenStrokes) }
				};
				object last = null;
				foreach (var kind in kinds) {
					a.Send(kind.Key, new { X = 3, Color = "#ff0000", Strokes = new[] { new { Points = new[] { new[] { 1.0, 2.0 } } } } });
					var received = Take(Events);
					Assert.Equal(CollaborationCommand.AnnotationObjectReceived, received.Command);
					Assert.IsType(kind.Value, received.Value);
					Assert.Equal("#ff0000", ((AnnotationObject)received.Value).Color);
					Assert.Equal(3, ((AnnotationObject)received.Value).X);
					last = received.Value;
				}
				Assert.Equal(2.0, ((AnnotationPenStrokes)last).Strokes[0].Points[0][1]);
			}
		}

		[Fact]
		public void MessagesAreRelayedAndPingAnswered()
		{
			using (var a = new Participant(Port))
			using (var b = new Participant(Port)) {
				// Presenter messages are relayed to the other participant under "message", while
				// ping is answered only to its sender, echoing the data.
				a.Send("presenterMessage", new { x = 1 });
				Assert.Equal(1, (int)b.Receive("presenterMessage")["message"]["x"]);
				a.Send("presenterdeleteMessage", 5);
				Assert.Equal(5, (int)b.Receive("presenterdeleteMessage")["message"]);
				a.Send("ping", "beat");
				var pong = a.Next();
				Assert.Equal("pong", (string)pong["event"]);
				Assert.Equal("beat", (string)pong["data"]["data"]);

				// clientMessage and vote reach every participant, the sender included.
				a.Send("clientMessage", "hi");
				a.Send("vote", new { choice = 2 });
				foreach (var participant in new[] { a, b }) {
					Assert.Equal("hi", (string)participant.Receive("clientMessage")["message"]);
					Assert.Equal(2, (int)participant.Receive("vote")["choice"]);
				}
			}
		}

		[Fact]
		public void CollaborationStatusGoesToThatParticipant()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				// The status goes to the participant found by its UniqueID.
				Server.UpdateParticipantCollaborationStatus(Server.Clients[0].UniqueID, true);
				Assert.True((bool)a.Receive("UpdateCollaborationStatus")["isCollaborating"]);
			}
		}

		[Fact]
		public void EndPresentationTellsAllAndClosesThemTwoSecondsLater()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				var watch = Stopwatch.StartNew();
				// EndPresentation is queued as message 1, and the socket is closed about 2 s
				// later, removing the client.
				Server.EndPresentation();
				Assert.Equal(1, (int)a.Receive("EndPresentation")["messageNumber"]);
				Assert.Equal("closed", (string)a.Next()["event"]);
				Assert.True(watch.ElapsedMilliseconds >= 1950);
				Take(Disconnected);
				Assert.Empty(Server.Clients);
			}
		}

		[Fact]
		public async Task ClosedConnectionLeavesClients()
		{
			StartPresentation();
			using (var a = new Participant(Port)) {
				a.Ready();
				var client = Server.Clients.Single();
				// A close begun by the participant raises Disconnected for the same client and
				// empties Server.Clients.
				await a.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
				Assert.Same(client, Take(Disconnected).Client);
				Assert.Empty(Server.Clients);
			}
		}
	}

	public class HeartbeatTests : ServerTest
	{
		[Fact]
		public void ParticipantThatDoesNotAnswerPingsIsClosedAfterTwoIntervals()
		{
			StartPresentation();
			using (var answering = new Participant(Port))
			using (var silent = new Participant(Port, listen: false)) {
				answering.Ready();
				silent.Send("ready");
				Take(Connected);
				Take(Connected);
				var silentClient = Server.Clients[1];

				Assert.Same(silentClient, Take(Disconnected, 65000).Client);
				Assert.NotSame(silentClient, Server.Clients.Single());
			}
		}
	}
}
