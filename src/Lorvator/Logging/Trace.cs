namespace Lorvator.Logging
{
	/// <summary>
	/// Writes through the framework's tracing, so a host sees the lines with a trace listener.
	/// </summary>
	public static class Trace
	{
		public static void WriteLine(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}
	}
}
