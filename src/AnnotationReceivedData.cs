/*
 * Holds a single settable message string; the constructor sets nothing.
 */
namespace CyveBex
{
	class AnnotationReceivedData
	{
		public AnnotationReceivedData()
		{
		}

		public string message { get; set; }
	}
}
