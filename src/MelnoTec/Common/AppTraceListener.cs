/*
 * Appends each trace message to a log file named for the current day under LogPath, creating the
 * directory when needed. A failed write never reaches the caller; it is only echoed to the
 * console's error stream when ReportWriteErrors is Windows.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MelnoTec.Common
{
	/// <summary>
	/// Appends log text to one file a day, &lt;LogPath&gt;/&lt;AppBaseName&gt;_yyyyMMdd.log.
	/// </summary>
	public class AppTraceListener : TraceListener
	{
		private readonly object sync = new object();

		public ErrorReporting ReportWriteErrors { get; set; }

		public string LogPath { get; set; }

		public override void Write(string message)
		{
			Append(message);
		}

		public override void WriteLine(string message)
		{
			Append(message + Environment.NewLine);
		}

		private void Append(string text)
		{
			try
			{
				// The lock keeps concurrent writes through this listener from interleaving; the
				// date is read on each write, so text after midnight goes to the next day's file.
				lock (sync)
				{
					Directory.CreateDirectory(LogPath);
					string file = Path.Combine(LogPath, CommandLine.AppBaseName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
					File.AppendAllText(file, text);
				}
			}
			catch (Exception ex)
			{
				if (ReportWriteErrors == ErrorReporting.Windows)
				{
					Console.Error.WriteLine("Log file write failed: " + ex.Message);
				}
			}
		}
	}
}
