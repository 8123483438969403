using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace MelnoTec.Common
{
	/// <summary>
	/// Writes timestamped lines with a level to every listener whose filter passes the event.
	/// </summary>
	public static class Logging
	{
		/// <summary>
		/// Starts with a console listener so messages before the setup in Program are seen.
		/// </summary>
		public static List<TraceListener> Listeners { get; } = new List<TraceListener> { new SimpleConsoleTraceListener() };

		public static void WriteInfo(string message, params object[] args)
		{
			Write(TraceEventType.Information, message, args);
		}

		public static void WriteWarn(string message, params object[] args)
		{
			Write(TraceEventType.Warning, message, args);
		}

		public static void WriteDebug(string message, params object[] args)
		{
			Write(TraceEventType.Verbose, message, args);
		}

		public static void WriteError(string message, params object[] args)
		{
			Write(TraceEventType.Error, message, args);
		}

		public static void WriteError(string message, Exception ex)
		{
			Write(TraceEventType.Error, message + Environment.NewLine + FormatException(ex), null);
		}

		public static void WriteException(Exception ex)
		{
			Write(TraceEventType.Error, FormatException(ex), null);
		}

		/// <summary>
		/// Type, message and stack trace of the exception and its inner exceptions.
		/// </summary>
		public static string FormatException(Exception ex)
		{
			return ex?.ToString() ?? string.Empty;
		}

		private static void Write(TraceEventType level, string message, object[] args)
		{
			if (args != null && args.Length > 0)
			{
				message = string.Format(message, args);
			}
			string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1,-5} {2}",
				DateTime.Now, LevelName(level), message);
			lock (Listeners)
			{
				foreach (TraceListener listener in Listeners.ToArray())
				{
					if (listener.Filter == null || listener.Filter.ShouldTrace(null, null, level, 0, line, null, null, null))
					{
						listener.WriteLine(line);
						listener.Flush();
					}
				}
			}
		}

		private static string LevelName(TraceEventType level)
		{
			switch (level)
			{
				case TraceEventType.Error:
					return "ERROR";
				case TraceEventType.Warning:
					return "WARN";
				case TraceEventType.Verbose:
					return "DEBUG";
				default:
					return "INFO";
			}
		}
	}
}
