/*
 * Carries a message number, question ID, slide number and image string. The constructor copies its
 * four arguments into settable properties.
 */
namespace CyveBex
{
    public class SetQuestionMessage
    {
		public SetQuestionMessage(int messageNumber, int questionID, int slideNumber, string image)
		{
			this.messageNumber = messageNumber;
			this.questionID = questionID;
			this.slideNumber = slideNumber;
			this.image = image;
		}

		public int messageNumber { get; set; }

		public int questionID { get; set; }

		public int slideNumber { get; set; }

		public string image { get; set; }
	}
}
