using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Lorvator.Shared
{
	/// <summary>
	/// Image helpers: images travel to participants as base64 text.
	/// </summary>
	public static class Data
	{
		public static string ConvertImageToBase64String(Image image, ImageFormat format)
		{
			using (var stream = new MemoryStream()) {
				image.Save(stream, format);
				return Convert.ToBase64String(stream.ToArray());
			}
		}

		public static Image ConvertBase64ToImage(string base64String)
		{
			// The image keeps reading its stream, so the stream stays open with it.
			return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64String)));
		}
	}
}
