using System;
using System.IO;

namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Opens input files for reading while guarding them against other processes.
	/// </summary>
	public interface IFileLock : IDisposable
	{
		Stream OpenFile(string path);

		void ReleaseFile(string path);
	}
}
