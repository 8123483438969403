/*
 * Settings for one package import, with import.conf and data kept as constant file and directory
 * names. Version starts at 1 and all three collections start empty, so callers can add to them
 * without null checks; VersionMode defaults to DefaultServerIncrement.
 */
using System.Collections.Generic;

namespace MelnoTec.DMS.Connection.DMSXImport
{
	public class PacImportDescription
	{
		public const string FileName = "import.conf";

		public const string DataDirectory = "data";

		public int Version { get; set; } = 1;

		public Dictionary<string, string> MetaDataNameLookUpTable { get; set; } = new Dictionary<string, string>();

		public Dictionary<string, FileImportDate> FileImportDates { get; set; } = new Dictionary<string, FileImportDate>();

		public List<string> OCRFiles { get; set; } = new List<string>();

		public bool AllowCreateFolder { get; set; }

		public string ConflictAction { get; set; }

		public VersionMode VersionMode { get; set; }

		public string RulesFieldId { get; set; }

		public string RulesSourceName { get; set; }

		public string RulesSourceDisplayName { get; set; }
	}
}
