// Stand-in for the PAC package library: the values PACFile's members take and return.

using System;

namespace MelnoTec.DMS.PAC
{
	public class PacFieldData
	{
		public string Data { get; set; }

		public string FieldId { get; set; }
	}

	[Flags]
	public enum PacFieldFlags
	{
		None = 0,
		ReadOnly = 2
	}

	public class PacFolderField
	{
		public string FieldId { get; set; }

		public PacFieldFlags Flags { get; set; }
	}

	public class PacFolderInfo
	{
		public string Id { get; set; }

		public PacFolderField[] Fields { get; set; }
	}

	public class PacFSEntry
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// A package keeps no links, so File and SubFile both list a folder's files.
	/// </summary>
	public enum PacFSEntryType
	{
		File,
		SubFile
	}

	/// <summary>
	/// A folder setting of a package; the stand-in's packages keep none (callers pass empty arrays).
	/// </summary>
	public class PacStringKeyValue
	{
	}

	/// <summary>
	/// A link between package files; the stand-in's packages keep none (callers pass empty arrays).
	/// </summary>
	public class PacSubfileLink
	{
	}
}
