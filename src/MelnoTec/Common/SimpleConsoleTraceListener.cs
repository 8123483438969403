using System;
using System.Diagnostics;

namespace MelnoTec.Common
{
	/// <summary>
	/// Prints log lines to the console.
	/// </summary>
	public class SimpleConsoleTraceListener : TraceListener
	{
		public override void Write(string message)
		{
			Console.Write(message);
		}

		public override void WriteLine(string message)
		{
			Console.WriteLine(message);
		}
	}
}
