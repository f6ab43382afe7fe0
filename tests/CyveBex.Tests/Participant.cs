/*
 * Test helpers. Participant opens a WebSocket to the server's /Collaboration path on 127.0.0.1. A
 * background thread queues each incoming JSON message, and a test can wait for one event while the
 * other messages keep their order. ServerTest starts an XSocketsServer on a free loopback port and
 * queues every connection, disconnection, reconnection and collaboration event it raises. Tests
 * take those with a 5-second limit, and disposing the test stops the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Lorvator.Collaboration;
using Lorvator.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyveBex.Tests
{
	/// <summary>
	/// A participant on 127.0.0.1 speaking the wire format. While it listens, its socket answers
	/// the server's pings.
	/// </summary>
	class Participant : IDisposable
	{
		public readonly ClientWebSocket Socket = new ClientWebSocket();
		readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();
		readonly List<JObject> skipped = new List<JObject>();

		public Participant(int port, string query = "", bool listen = true)
		{
			// Zero turns off the client's own keep-alive frames, so the socket sends only what the
			// test sends.
			Socket.Options.KeepAliveInterval = TimeSpan.Zero;
			// The query is appended as given, so it must start with "?"; the default "" connects
			// to the bare path.
			Socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/Collaboration" + query), CancellationToken.None).Wait();
			// Without listening nothing reads the socket, so Next and Receive would time out, and
			// the constructor does not wait for the controller to open.
			if (!listen)
				return;
			new Thread(Listen) { IsBackground = true }.Start();
			// The answer shows that the server has opened this participant's controller.
			Send("ping", "open");
			Receive("pong");
		}

		void Listen()
		{
			// Each message is gathered whole from its fragments into this 1 MiB buffer, with count
			// tracking the bytes read so far.
			var buffer = new byte[1 << 20];
			try {
				while (true) {
					var result = Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
					int count = result.Count;
					while (!result.EndOfMessage) {
						result = Socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None).Result;
						count += result.Count;
					}
					// A close message ends the loop, and so does any exception from a failed or
					// disposed socket.
					if (result.MessageType == WebSocketMessageType.Close)
						break;
					received.Add(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count)));
				}
			}
			catch (Exception) {
			}
			// Either way a final closed message is queued, so Next returns it and
			// Receive("closed") can wait for the end.
			received.Add(new JObject { ["event"] = "closed" });
		}

		public void Send(string eventName, object data = null)
		{
			// Serializes as {"event":NAME,"data":VALUE}; with no data, the data field is null.
			var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { @event = eventName, data }));
			Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
		}

		/// <summary>
		/// The next message that has not been taken; "closed" once the connection is closed.
		/// </summary>
		public JObject Next()
		{
			// Messages that Receive passed over come back first, in arrival order, before any new
			// ones.
			if (skipped.Count > 0) {
				var first = skipped[0];
				skipped.RemoveAt(0);
				return first;
			}
			JObject message;
			Assert.True(received.TryTake(out message, 5000), "no message within 5 s");
			return message;
		}

		/// <summary>
		/// The first message of that event; the others before it stay for Next.
		/// </summary>
		public JToken Receive(string eventName)
		{
			// Looks in the set-aside messages first, then takes new ones and sets aside each that
			// does not match. For example, with A, B and pong waiting, Receive("pong") returns
			// pong's data and leaves A then B for Next.
			var match = skipped.FirstOrDefault(m => (string)m["event"] == eventName);
			if (match != null) {
				skipped.Remove(match);
				return match["data"];
			}
			while (true) {
				JObject message;
				Assert.True(received.TryTake(out message, 5000), "no " + eventName + " within 5 s");
				if ((string)message["event"] == eventName)
					return message["data"];
				skipped.Add(message);
			}
		}

		/// <summary>
		/// Sends ready and returns the StartPresentation settings.
		/// </summary>
		public JToken Ready()
		{
			Send("ready");
			Receive("SetLanguage");
			// Because Receive sets aside what it passes, these two events may arrive in either
			// order; the result is the settings field of StartPresentation's data.
			return Receive("StartPresentation")["settings"];
		}

		public void Dispose()
		{
			Socket.Dispose();
		}
	}

	/// <summary>
	/// A started server on its own free port, recording what it raises.
	/// </summary>
	public abstract class ServerTest : IDisposable
	{
		protected readonly int Port;
		protected readonly XSocketsServer Server;
		protected readonly BlockingCollection<ClientConnectedEventArgs> Connected = new BlockingCollection<ClientConnectedEventArgs>();
		protected readonly BlockingCollection<ClientConnectedEventArgs> Disconnected = new BlockingCollection<ClientConnectedEventArgs>();
		protected readonly BlockingCollection<ClientConnectedEventArgs> Reconnected = new BlockingCollection<ClientConnectedEventArgs>();
		protected readonly BlockingCollection<CollaborationEventArgs> Events = new BlockingCollection<CollaborationEventArgs>();

		protected ServerTest()
		{
			// Port 0 lets the system pick a free port, which is released again so the server can
			// take it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			Server = new XSocketsServer(Port);
			// The handlers only queue the arguments, and Take waits for them up to its timeout.
			Server.ClientConnected += (s, e) => Connected.Add(e);
			Server.ClientDisconnected += (s, e) => Disconnected.Add(e);
			Server.ClientReconnected += (s, e) => Reconnected.Add(e);
			Server.CollaborationEvent += (s, e) => Events.Add(e);
			Server.Start();
		}

		protected static T Take<T>(BlockingCollection<T> collection, int timeout = 5000)
		{
			T item;
			Assert.True(collection.TryTake(out item, timeout), "nothing raised within " + timeout + " ms");
			return item;
		}

		protected static PresentationSettings Settings(ParticipantListType participantListType = ParticipantListType.Anonymous)
		{
			var settings = new PresentationSettings();
			settings.SessionSettings.PresentationType = PresentationType.Collaboration;
			settings.SessionSettings.ParticipantListType = participantListType;
			return settings;
		}

		protected static Question Question(int questionID, QuestionType type = QuestionType.MultipleChoice)
		{
			// The slide number is set equal to the ID, and all other fields keep their defaults.
			return new Question { QuestionID = questionID, SlideNumber = questionID, Type = type };
		}

		protected void StartPresentation(ParticipantListType participantListType = ParticipantListType.Anonymous)
		{
			Server.StartPresentation(Settings(participantListType), new BasePresentation { ActivityName = "Quiz" }, "Presenter", "7");
		}

		public void Dispose()
		{
			// Stops only the server; each test disposes its participants itself.
			Server.Stop();
		}
	}
}
