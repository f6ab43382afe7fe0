/*
 * Holds the settings a presenter passes when starting a presentation, grouped as session and
 * hardware settings. PresentationSettings creates both groups up front, so a caller can set their
 * fields at once, as the example and the tests do.
 */
namespace Lorvator.Data
{
	public enum PresentationType
	{
		SelfPaced,
		Simple,
		Collaboration
	}

	public enum ParticipantListType
	{
		Anonymous,
		Identified
	}

	public class SessionSettings
	{
		public PresentationType PresentationType { get; set; }
		public ParticipantListType ParticipantListType { get; set; }
		public bool AllowChangedAnswers { get; set; }
		public bool UseFeedback { get; set; }
	}

	public class HardwareSettings
	{
		/// <summary>
		/// The participants' canvas; 0 takes the main screen's size.
		/// </summary>
		public int CollaborationCanvasWidth { get; set; }
		public int CollaborationCanvasHeight { get; set; }
		public string CollaborationObjectDataFormat { get; set; }
	}

	public class PresentationSettings
	{
		public SessionSettings SessionSettings { get; set; } = new SessionSettings();
		public HardwareSettings HardwareSettings { get; set; } = new HardwareSettings();
	}

	public class BasePresentation
	{
		public string ActivityName { get; set; }
	}
}
