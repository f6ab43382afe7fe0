/*
 * An enumerable queue of Message items, accessed by int message numbers.
 */
using System.Collections.Generic;

namespace CyveBex
{
	public interface IMessageQueue : IEnumerable<Message>
	{
		int Add(Message message);

		Message NextMessage(int previousMessageNumber);

		void Clear();

		int NextMessageNumber { get; }

		void RemoveMessage(int messageNumber);
	}
}
