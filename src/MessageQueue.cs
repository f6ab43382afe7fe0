using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;

namespace CyveBex
{
	public class Message
	{
		public Message()
		{
		}

		public int Number { get; set;}

		public object Data { get; set; }

		public string Name { get; set; }
	}

	/// <summary>
	/// Messages are kept sorted by number; readers track progress by the last number they received.
	/// </summary>
	public class MessageQueue : IMessageQueue, IEnumerable<Message>
	{
		SortedList<int, Message> messages = new SortedList<int, Message>();

		int nextMessageNumber = 1; // The next message to be added to the queue has this number

		private object thisLock = new object();

		public MessageQueue()
		{
		}

		public int NextMessageNumber
		{
			get { return nextMessageNumber; }
		}

		// Add a queue item to the end of the queue
		// Returns the number for this item
		public int Add(Message message)
		{
			int ret;
			lock (thisLock)
			{
				ret = nextMessageNumber;
				// Numbers are never reused while the queue lives, so a client's last seen number
				// stays comparable after removals.
				message.Number = nextMessageNumber++;
				messages.Add(message.Number, message);
			}
			return ret;
		}

		/// <summary>
		/// Skips a number without adding a message, which leaves a gap that the next-message search
		/// steps over.
		/// </summary>
		public void IncNextMessageNumber()
		{
			Interlocked.Increment(ref nextMessageNumber);
		}

		// Clear the entire message pool
		public void Clear()
		{
			lock (thisLock)
			{
				messages.Clear();
				nextMessageNumber = 1;
			}
		}

		#region IEnumerable Members

		public IEnumerator<Message> GetEnumerator()
		{
			return messages.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return messages.Values.GetEnumerator();
		}

		#endregion

		// Find the next message in the queue after the specified one
		// Pass 0 for the first time
		// Returns null when no more messages are available
		public Message NextMessage(int previousMessageNumber)
		{
			lock (thisLock)
			{
				if (messages.Count == 0)
					return null;

				int index;

				if (previousMessageNumber == 0)
				{
					// With -1, the message at index 0 is the one returned.
					index = -1; // ready to start from the beginning
				}
				else
				{
					// Numbers only grow, so a missing key below the oldest one falls back to the
					// search that follows.
					index = messages.IndexOfKey(previousMessageNumber);

					// If previous message doesn't exist in the queue any more, search for the
					// one that follows (this might happen due to old messages being timed out)
					if (index == -1)
					{
						// With keys 3, 5, 8 and previous 4, the next key is 5 at index 1; index
						// becomes 0 so the message at 5 is returned.
						int nextKey =
							(from val in this.messages.Keys where val > previousMessageNumber select val)
							.FirstOrDefault();
						// Keys are positive because numbering starts at 1, so 0 means no later key
						// exists.
						if (nextKey == 0) // none of the messages in the queue is older than last one received
							index = messages.Count - 1; // ready to return next message
						else
							index = messages.IndexOfKey(nextKey) - 1; // ready to return next message
					}
				}

				// Also covers an empty gap search, so a caller that is up to date gets null rather
				// than an index past the end.
				if (index == (messages.Count - 1)) // it was the last one, so no message is ready
					return null;

				int key = messages.Keys[index + 1];
				return messages[key];
			}
		}

		// Remove a message from the queue
		public void RemoveMessage(int messageNumber)
		{
			// No message number specified
			if (messageNumber == 0)
				return;

			lock (thisLock)
			{
				int index = messages.IndexOfKey(messageNumber);
				if (index != -1)
					messages.RemoveAt(index);
			}
		}

		// Gets a particular message
		// This method is internal because clients should not need to have the ability to
		// get a message themselves.
		internal Message GetMessage(int messageNumber)
		{
			// No message number specified
			if (messageNumber == 0)
				return null;

			lock (thisLock)
			{
				int index = messages.IndexOfKey(messageNumber);
				if (index != -1)
					return messages[messageNumber];
			}
			return null;
		}

		// Find the number of the last message
		public int GetLastMessageNumber()
		{
			int ret = 0;
			lock (thisLock)
			{
				if (messages.Count > 0)
				{
					// The last value in the sorted list holds the highest number.
					Message m = messages.Values[messages.Values.Count - 1];
					ret = m.Number;
				}
			}
			return ret;
		}
	}
}
