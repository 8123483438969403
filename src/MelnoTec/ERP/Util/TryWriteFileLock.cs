using System.IO;

namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Opens the file for read and write to prove no one else holds it, then opens it for reading.
	/// </summary>
	public class TryWriteFileLock : IFileLock
	{
		public Stream OpenFile(string path)
		{
			FileLock.Open(path, FileAccess.ReadWrite, FileShare.None).Dispose();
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
