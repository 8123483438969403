// Stand-in for the DMS server's client library: meta fields, field values, folders, files and versions
// as the server hands them out.

using System;
using System.Collections.Generic;

namespace MelnoTec.DMS.Connection.Types
{
	/// <summary>
	/// One field value; FileId and Version name the file and version it belongs to (Version null: the file itself).
	/// </summary>
	public class FieldData
	{
		public string Data { get; set; }

		public string FieldId { get; set; }

		public string FileId { get; set; }

		public string Version { get; set; }
	}

	[Flags]
	public enum FieldFlags
	{
		None = 0,
		IsSearchIndex = 1
	}

	/// <summary>
	/// A field shown on a folder; fields without IsSearchIndex must be filled when versions are made from metadata.
	/// </summary>
	public class FolderField
	{
		public string FieldId { get; set; }

		public FieldFlags Flags { get; set; }

		public int Position { get; set; }
	}

	/// <summary>
	/// A folder's settings. Configuration entries named "default:" + field id give default metadata
	/// (see DMSConnection.GetDefaultMetadata).
	/// </summary>
	public class FolderInfo
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public Dictionary<string, string> Configuration { get; set; }

		public bool AutomaticOCR { get; set; }

		public bool CreateVersionCreate { get; set; }

		public FolderField[] Fields { get; set; }
	}

	/// <summary>
	/// A meta field defined at the store's root.
	/// </summary>
	public class MetaField
	{
		public string Name { get; set; }

		public string Type { get; set; }

		public string Config { get; set; }
	}

	/// <summary>
	/// A file with its current metadata. OnLastVersion: the file has versions and its metadata is the last one's.
	/// </summary>
	public class FileDataInfo
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public string Path { get; set; }

		public string MaxVersion { get; set; }

		public FieldData[] FieldData { get; set; }

		public DateTime? Archived { get; set; }

		public bool OnLastVersion { get; set; }

		public bool AccessDenied { get; set; }
	}

	public class VersionInfo
	{
		public string Id { get; set; }

		public string Version { get; set; }

		public FieldData[] FieldData { get; set; }
	}
}
