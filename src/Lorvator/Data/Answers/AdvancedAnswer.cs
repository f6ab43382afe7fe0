namespace Lorvator.Data.Answers
{
	/// <summary>
	/// The answer a question takes beyond a plain choice.
	/// </summary>
	public class AdvancedAnswer
	{
		public string AnswerType { get; set; }
	}
}
