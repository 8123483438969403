using System;

namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// The file is held by another process.
	/// </summary>
	public class FileLockedException : Exception
	{
		public FileLockedException(string message)
			: base(message)
		{
		}
	}
}
