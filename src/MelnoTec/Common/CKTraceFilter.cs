using System.Diagnostics;

namespace MelnoTec.Common
{
	/// <summary>
	/// Passes events whose level is AndAboveEventMask or more severe.
	/// </summary>
	public class CKTraceFilter : TraceFilter
	{
		public SourceLevels AndAboveEventMask { get; set; }

		/// <summary>
		/// SourceLevels values include every more severe level, so a bit test is enough.
		/// </summary>
		public override bool ShouldTrace(TraceEventCache cache, string source, TraceEventType eventType, int id, string formatOrMessage, object[] args, object data1, object[] data)
		{
			return ((int)AndAboveEventMask & (int)eventType) != 0;
		}
	}
}
