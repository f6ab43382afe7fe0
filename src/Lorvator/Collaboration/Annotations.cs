using System.Collections.Generic;

namespace Lorvator.Collaboration
{
	/// <summary>
	/// What a participant draws on the shared canvas, in canvas coordinates. An image annotation
	/// is the base itself, with its picture as base64.
	/// </summary>
	public class AnnotationObject
	{
		public double X { get; set; }

		public double Y { get; set; }

		public double Width { get; set; }

		public double Height { get; set; }

		public string Color { get; set; }

		public double LineWidth { get; set; }

		public string Image { get; set; }
	}

	public class AnnotationRectangle : AnnotationObject
	{
	}

	/// <summary>
	/// A circle or ellipse inside its bounds.
	/// </summary>
	public class AnnotationCircle : AnnotationObject
	{
	}

	/// <summary>
	/// A line from (X, Y) to (EndX, EndY).
	/// </summary>
	public class AnnotationLine : AnnotationObject
	{
		public double EndX { get; set; }

		public double EndY { get; set; }
	}

	/// <summary>
	/// A freehand path, each point as [x, y].
	/// </summary>
	public class PathObject : AnnotationObject
	{
		public List<double[]> Points { get; set; }
	}

	public class AnnotationPenStrokes : AnnotationObject
	{
		public List<PathObject> Strokes { get; set; }
	}
}
