/*
 * Holds one question of a presentation and turns it to and from XML. ToXElement writes the plain
 * settings as attributes of a Question element, each alternate text as its own child, the
 * standards as a Standards child and any advanced answer as an AdvancedAnswer child. FromXElement
 * reads that same shape back. The images stay out of the XML, so a question rebuilt from XML has
 * none until CopyTransitoryState takes them from another instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using Lorvator.Data.Answers;

namespace Lorvator.Data
{
	public enum QuestionType
	{
		Empty,
		MultipleChoice,
		TrueFalse,
		ShortAnswer
	}

	public enum TextType
	{
		None,
		Anchored
	}

	/// <summary>
	/// The standards a question covers.
	/// </summary>
	public class QuestionStandards
	{
		public List<string> Standards { get; set; } = new List<string>();

		public XDocument ToXDocument()
		{
			// One Standard child per string. An empty list still gives an empty Standards element,
			// which FromXElement needs to find.
			return new XDocument(new XElement("Standards", Standards.Select(s => new XElement("Standard", s))));
		}
	}

	/// <summary>
	/// A question of the presentation, with the slide's image. The XML form holds everything but
	/// the images, which CopyTransitoryState copies.
	/// </summary>
	public class Question
	{
		#region - Properties

		public int QuestionID { get; set; }
		public int SlideNumber { get; set; }
		public int InputNumber { get; set; }
		public QuestionType Type { get; set; }
		public int Points { get; set; }
		public int Time { get; set; }
		public string DemographicGroup { get; set; } = String.Empty;
		public bool IsSpontaneousQuestion { get; set; }
		public int SpontaneousQuestionNumber { get; set; }
		public string Category { get; set; } = String.Empty;
		public TextType AlternateTextType { get; set; }
		public List<string> AlternateText { get; set; } = new List<string>();
		public QuestionStandards Standards { get; set; } = new QuestionStandards();

		/// <summary>
		/// Null unless the question takes an advanced answer.
		/// </summary>
		public AdvancedAnswer AdvancedAnswer { get; set; }

		public Image HighQualityImage { get; set; }
		public string Base64ImageString { get; set; }
		#endregion

		#region Public Functions

		/// <summary>
		/// Enums are written by name and booleans as true or false, which the casts and Enum.Parse
		/// in FromXElement read back. DemographicGroup, Category and a present AdvancedAnswer's
		/// AnswerType must not be null, because XAttribute rejects a null value. A null
		/// AdvancedAnswer adds no child, since XElement skips null content.
		/// </summary>
		public XElement ToXElement()
		{
			return new XElement("Question",
				new XAttribute("QuestionID", QuestionID),
				new XAttribute("SlideNumber", SlideNumber),
				new XAttribute("InputNumber", InputNumber),
				new XAttribute("Type", Type),
				new XAttribute("Points", Points),
				new XAttribute("Time", Time),
				new XAttribute("DemographicGroup", DemographicGroup),
				new XAttribute("IsSpontaneousQuestion", IsSpontaneousQuestion),
				new XAttribute("SpontaneousQuestionNumber", SpontaneousQuestionNumber),
				new XAttribute("Category", Category),
				new XAttribute("AlternateTextType", AlternateTextType),
				AlternateText.Select(t => new XElement("AlternateText", t)),
				Standards.ToXDocument().Root,
				AdvancedAnswer == null ? null : new XElement("AdvancedAnswer", new XAttribute("AnswerType", AdvancedAnswer.AnswerType)));
		}

		/// <summary>
		/// Each int, bool and enum attribute must be present, because casting or parsing a missing
		/// one throws. A missing DemographicGroup or Category comes back as null rather than empty.
		/// A missing Standards child throws when its Elements are read. For example,
		/// Type="TrueFalse" gives QuestionType.TrueFalse.
		/// </summary>
		public static Question FromXElement(XElement element)
		{
			// Read first so the initializer can test for it; without the element, AdvancedAnswer
			// stays null.
			XElement advancedAnswer = element.Element("AdvancedAnswer");
			return new Question
			{
				QuestionID = (int)element.Attribute("QuestionID"),
				SlideNumber = (int)element.Attribute("SlideNumber"),
				InputNumber = (int)element.Attribute("InputNumber"),
				Type = (QuestionType)Enum.Parse(typeof(QuestionType), (string)element.Attribute("Type")),
				Points = (int)element.Attribute("Points"),
				Time = (int)element.Attribute("Time"),
				DemographicGroup = (string)element.Attribute("DemographicGroup"),
				IsSpontaneousQuestion = (bool)element.Attribute("IsSpontaneousQuestion"),
				SpontaneousQuestionNumber = (int)element.Attribute("SpontaneousQuestionNumber"),
				Category = (string)element.Attribute("Category"),
				AlternateTextType = (TextType)Enum.Parse(typeof(TextType), (string)element.Attribute("AlternateTextType")),
				AlternateText = element.Elements("AlternateText").Select(e => e.Value).ToList(),
				Standards = new QuestionStandards { Standards = element.Element("Standards").Elements("Standard").Select(e => e.Value).ToList() },
				AdvancedAnswer = advancedAnswer == null ? null : new AdvancedAnswer { AnswerType = (string)advancedAnswer.Attribute("AnswerType") }
			};
		}

		/// <summary>
		/// Copies what the XML form does not hold: the images.
		/// </summary>
		public void CopyTransitoryState(Question question)
		{
			// Copies references, so both questions then share the same Image object, and disposing
			// it through one affects the other.
			HighQualityImage = question.HighQualityImage;
			Base64ImageString = question.Base64ImageString;
		}
		#endregion
	}
}
