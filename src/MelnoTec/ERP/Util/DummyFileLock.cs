using System.IO;

namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Holds nothing: opens the file read-only on each call.
	/// </summary>
	public class DummyFileLock : IFileLock
	{
		public Stream OpenFile(string path)
		{
			return FileLock.Open(path, FileAccess.Read, FileShare.Read);
		}

		public void ReleaseFile(string path)
		{
		}

		public void Dispose()
		{
		}
	}
}
