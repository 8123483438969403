using System.Collections.Generic;
using System.IO;

namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Opens each file once, sharing read only, and keeps it open until ReleaseFile or Dispose.
	/// OpenFile returns a view at position 0 whose disposal leaves the file open.
	/// </summary>
	public class FileLock : IFileLock
	{
		private readonly Dictionary<string, FileStream> files = new Dictionary<string, FileStream>();

		public Stream OpenFile(string path)
		{
			string key = Path.GetFullPath(path);
			if (!files.TryGetValue(key, out FileStream stream))
			{
				stream = Open(key, FileAccess.Read, FileShare.Read);
				files.Add(key, stream);
			}
			stream.Position = 0;
			return new SharedStream(stream);
		}

		public void ReleaseFile(string path)
		{
			string key = Path.GetFullPath(path);
			if (files.TryGetValue(key, out FileStream stream))
			{
				files.Remove(key);
				stream.Dispose();
			}
		}

		public void Dispose()
		{
			foreach (FileStream stream in files.Values)
			{
				stream.Dispose();
			}
			files.Clear();
		}

		/// <summary>
		/// Opens an existing file; a sharing or lock violation becomes FileLockedException.
		/// </summary>
		internal static FileStream Open(string path, FileAccess access, FileShare share)
		{
			try
			{
				return new FileStream(path, FileMode.Open, access, share);
			}
			catch (IOException e) when ((e.HResult & 0xFFFF) == 32 || (e.HResult & 0xFFFF) == 33)
			{
				throw new FileLockedException(e.Message);
			}
		}

		/// <summary>
		/// Read-only view of a held stream; disposing it does not close the stream.
		/// </summary>
		private sealed class SharedStream : Stream
		{
			private readonly Stream inner;

			public SharedStream(Stream inner)
			{
				this.inner = inner;
			}

			public override bool CanRead => true;

			public override bool CanSeek => true;

			public override bool CanWrite => false;

			public override long Length => inner.Length;

			public override long Position
			{
				get => inner.Position;
				set => inner.Position = value;
			}

			public override void Flush()
			{
			}

			public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);

			public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);

			public override void SetLength(long value) => throw new System.NotSupportedException();

			public override void Write(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();
		}
	}
}
