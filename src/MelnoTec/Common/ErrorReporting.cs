namespace MelnoTec.Common
{
	/// <summary>
	/// How AppTraceListener reports a failed write: not at all, or on the console's error stream.
	/// </summary>
	public enum ErrorReporting
	{
		None,
		Windows
	}
}
