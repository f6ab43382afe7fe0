/*
 * Starts the collaboration server on the port given as the first argument, or 8081 without one,
 * and prints each connection, disconnection, reconnection and collaboration event it raises. It
 * then starts an anonymous collaboration presentation named Example. The presentation ends and the
 * server stops only once standard input ends.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CyveBex;
using Lorvator.Collaboration;
using Lorvator.Data;

namespace Presenter
{
	/// <summary>
	/// Plays the presenter application's part: runs the collaboration server with an anonymous
	/// collaboration presentation until standard input ends, printing what the server reports.
	/// </summary>
	static class Program
	{
		static void Main(string[] args)
		{
			// Lorvator.Logging.Trace writes through System.Diagnostics.Trace, so this listener
			// puts those lines on the console too.
			System.Diagnostics.Trace.Listeners.Add(new ConsoleTraceListener());

			// A first argument that is not a whole number makes int.Parse throw before anything
			// starts.
			var server = new XSocketsServer(args.Length > 0 ? int.Parse(args[0]) : 8081);
			server.ClientConnected += (s, e) => Console.WriteLine("ClientConnected: " + e.Client.UniqueID);
			server.ClientDisconnected += (s, e) => Console.WriteLine("ClientDisconnected: " + e.Client.UniqueID);
			server.ClientReconnected += (s, e) => Console.WriteLine("ClientReconnected: " + e.Client.UniqueID + " RemoteID " + e.RemoteID);
			server.CollaborationEvent += (s, e) => Console.WriteLine("CollaborationEvent: " + e.Command + " " + Describe(e.Value));

			server.Start();

			var settings = new PresentationSettings();
			settings.SessionSettings.PresentationType = PresentationType.Collaboration;
			settings.SessionSettings.ParticipantListType = ParticipantListType.Anonymous;
			server.StartPresentation(settings, new BasePresentation { ActivityName = "Example" }, "Presenter", "1");

			// Blocks until input ends, for example when a piped input closes.
			Console.In.ReadToEnd();
			server.EndPresentation();
			server.Stop();
		}

		static string Describe(object value)
		{
			if (value == null)
				return String.Empty;
			// Prints each public property as Name=value joined by commas, and a property holding
			// an ICommunicationClient as its UniqueID, so a ClientJoin shows its Name and its
			// sender's ID.
			return String.Join(", ", value.GetType().GetProperties().Select(p => new { p.Name, Value = p.GetValue(value) })
				.Select(p => p.Name + "=" + (p.Value is ICommunicationClient client ? client.UniqueID : p.Value)));
		}
	}
}
