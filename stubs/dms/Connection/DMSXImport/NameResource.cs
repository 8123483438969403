// Stand-in for the DMS server's client library: the names a PAC package for DMSXImport uses, shared by the
// program's PacImporter (which writes the package) and the stand-in server (which applies it).

namespace MelnoTec.DMS.Connection.DMSXImport
{
	public static class NameResource
	{
		/// <summary>
		/// Id of a package's top folder; a store's root folder has the same id.
		/// </summary>
		public const string PacRootFolderUuid = "00000000-0000-0000-0000-000000000000";

		/// <summary>
		/// The import description (PacImportDescription as JSON) in the package's top folder.
		/// </summary>
		public const string DMSXImportInfoMetaFileName = PacImportDescription.FileName;

		/// <summary>
		/// Variable holding a file's source sub-folders; the program reads it by the same id.
		/// </summary>
		public static readonly string RelativeDirectoryName = ResourceText.GetString(1071981521);

		public const string PacMetaFieldContainerLuid = "00000000-0000-0000-0000-000000000001";

		public const string PacOkosCustomFieldContainerName = "Import";

		public const string PacMetaFieldTextType = "Text";

		/// <summary>
		/// Package field names are this prefix and a number; import.conf maps them to metadata names.
		/// </summary>
		public const string PacMetaFieldPrefix = "Field";

		/// <summary>
		/// The folder below the top folder that stands for the store's root.
		/// </summary>
		public const string RootPacFolder = PacImportDescription.DataDirectory;
	}
}
