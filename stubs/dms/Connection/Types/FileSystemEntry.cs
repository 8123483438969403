// Stand-in for the DMS server's client library: a folder or file of a store as its listings return it,
// the listing result and the small enums that go with it.

namespace MelnoTec.DMS.Connection.Types
{
	/// <summary>
	/// What a listing returns: folders, files or the root's meta fields (Archive).
	/// </summary>
	[System.Flags]
	public enum FileSystemEntryType
	{
		None = 0,
		Folder = 1,
		File = 2,
		Archive = 4
	}

	/// <summary>
	/// Options of an edit; the stand-in knows none but the plain edit.
	/// </summary>
	public enum FileSystemEditOptions
	{
		None
	}

	/// <summary>
	/// Options of GetFiles; the stand-in knows none.
	/// </summary>
	public enum GetFilesFlag
	{
		None
	}

	public class FileSystemEntry
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public FileSystemEntryType Type { get; set; }
	}

	/// <summary>
	/// A listing with the rights the user has in the listed folder.
	/// </summary>
	public class EntriesResult
	{
		public bool PermissionDenied { get; set; }

		public FileSystemEntry[] Entries { get; set; }

		public Credential[] Credentials { get; set; }
	}

	public class PathResult
	{
		public string Id { get; set; }
	}
}
