/*
 * The Raw classes hold only what a participant sends. Each class below copies a raw one in its
 * constructor and adds the ICommunicationClient that sent it. ClientHelp has no raw form and holds
 * just the sender and its help flag.
 */
namespace Lorvator.Collaboration
{
	#region Raw messages, as participants send them

	public class ClientAnswerRaw
	{
		public string Answer { get; set; }
	}

	public class ClientJoinRaw
	{
		public string Name { get; set; }
	}

	public class NextClientMessageRaw
	{
		public int PreviousMessageNumber { get; set; }
	}
	#endregion

	#region Messages with their sender

	public class ClientAnswer : ClientAnswerRaw, ICommunicationClientMessage
	{
		/// <summary>
		/// Copies only Answer, so Client stays null and ResponseTime stays 0 until they are set.
		/// </summary>
		public ClientAnswer(ClientAnswerRaw clientAnswerRaw)
		{
			Answer = clientAnswerRaw.Answer;
		}

		public ICommunicationClient Client { get; set; }

		/// <summary>
		/// Seconds since the question was posed; 0 when no question was live.
		/// </summary>
		public float ResponseTime { get; set; }
	}

	public class ClientJoin : ClientJoinRaw, ICommunicationClientMessage
	{
		public ClientJoin(ClientJoinRaw clientJoinRaw)
		{
			Name = clientJoinRaw.Name;
		}

		public ICommunicationClient Client { get; set; }
	}

	public class ClientHelp : ICommunicationClientMessage
	{
		public ICommunicationClient Client { get; set; }

		public bool NeedHelp { get; set; }
	}

	public class NextClientMessage : NextClientMessageRaw, ICommunicationClientMessage
	{
		public NextClientMessage(NextClientMessageRaw nextClientMessageRaw)
		{
			PreviousMessageNumber = nextClientMessageRaw.PreviousMessageNumber;
		}

		public ICommunicationClient Client { get; set; }
	}
	#endregion
}
