/*
 * Checks two pieces of model logic without a server. MessageQueue numbers messages in order and
 * never reuses a number until Clear, and NextMessage skips removed numbers. Question must survive
 * an XML round trip, filled in or default. CopyTransitoryState runs before the JSON comparison.
 */
using Lorvator.Data;
using Lorvator.Data.Answers;
using Newtonsoft.Json;
using Xunit;

namespace CyveBex.Tests
{
	public class RuleTests
	{
		[Fact]
		public void MessageQueueNumbersOnceAndFindsTheNextMessage()
		{
			var queue = new MessageQueue();
			Assert.Null(queue.NextMessage(0));
			for (int i = 1; i <= 5; i++)
				Assert.Equal(i, queue.Add(new Message()));
			// Removing 2 and 5 leaves gaps, and IncNextMessageNumber burns 6, so the next Add gets
			// 7 rather than reusing a freed number.
			queue.RemoveMessage(2);
			queue.RemoveMessage(5);
			queue.IncNextMessageNumber();
			Assert.Equal(7, queue.Add(new Message()));

			// NextMessage(n) yields the first remaining message numbered above n: after 1 it is 3
			// because 2 is gone, after 5 it is 7, and after 7 or beyond there is none.
			Assert.Equal(1, queue.NextMessage(0).Number);
			Assert.Equal(3, queue.NextMessage(1).Number);
			Assert.Equal(3, queue.NextMessage(2).Number);
			Assert.Equal(7, queue.NextMessage(5).Number);
			Assert.Null(queue.NextMessage(7));
			Assert.Null(queue.NextMessage(9));
			Assert.Equal(7, queue.GetLastMessageNumber());

			// Clear resets numbering, so the last number drops to 0 and the next Add starts again
			// at 1.
			queue.Clear();
			Assert.Equal(0, queue.GetLastMessageNumber());
			Assert.Equal(1, queue.Add(new Message()));
		}

		[Fact]
		public void QuestionXmlRoundTripKeepsWhatTheServerSends()
		{
			var question = new Question {
				QuestionID = 3, SlideNumber = 4, InputNumber = 5, Type = QuestionType.ShortAnswer, Points = 10, Time = 30,
				DemographicGroup = "Grade 7", IsSpontaneousQuestion = true, SpontaneousQuestionNumber = 2, Category = "Math",
				AlternateTextType = TextType.Anchored, AdvancedAnswer = new AdvancedAnswer { AnswerType = "Ranking" }, Base64ImageString = "abc"
			};
			question.AlternateText.AddRange(new[] { "A", "B" });
			question.Standards.Standards.AddRange(new[] { "S1", "S2" });

			// A fresh default Question is round-tripped too, so missing or null fields must come
			// back the same.
			foreach (var original in new[] { question, new Question() }) {
				var copy = Question.FromXElement(original.ToXElement());
				// Copying transitory state from the original lets the JSON comparison judge only
				// what the XML form carries.
				copy.CopyTransitoryState(original);
				Assert.Equal(JsonConvert.SerializeObject(original), JsonConvert.SerializeObject(copy));
			}
		}
	}
}
