using System.IO;

namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Opens the file read-only and lets others read and write it meanwhile.
	/// </summary>
	public class ReadOnlyFileLock : IFileLock
	{
		public Stream OpenFile(string path)
		{
			return FileLock.Open(path, FileAccess.Read, FileShare.ReadWrite);
		}

		public void ReleaseFile(string path)
		{
		}

		public void Dispose()
		{
		}
	}
}
