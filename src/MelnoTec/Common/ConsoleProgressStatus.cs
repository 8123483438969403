using System;
using System.Globalization;

namespace MelnoTec.Common
{
	/// <summary>
	/// Prints each progress report as a console line.
	/// </summary>
	public class ConsoleProgressStatus : IProgressStatus
	{
		public void SetStatus(double progress, string text)
		{
			Console.WriteLine(progress < 0
				? text
				: string.Format(CultureInfo.InvariantCulture, "{0:0.0}% {1}", progress / 10, text));
		}
	}
}
