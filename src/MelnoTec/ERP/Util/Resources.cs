/*
 * Fixed English texts of the ERP data import: user messages, format strings whose {0} and {1}
 * placeholders string.Format fills (as tr._ does when given arguments), setting keys and the log
 * folder name.
 */
namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Messages, setting names and folder name of the ERP data import.
	/// </summary>
	public static class Resources
	{
		public static string MELVEVOLOGFOLDER => "Logs";

		public static string MSG_ADMINUPDATED => "Data imported.";

		public static string EXC_GETTING_DATA => "Error getting data: {0}";

		/// <summary>
		/// Takes two arguments in order: the view action name first, then the import configuration
		/// name.
		/// </summary>
		public static string EXC_NO_DEV_CFG_TABLE_ACTION => "View action '{0}' or import configuration '{1}' not found.";

		public static string EXC_PROCESSING_DATA => "Error processing {0}: {1}";

		public static string MSG_NO_FILE => "File {0} not found.";

		public static string MSG_PROCESSING => "Processing {0}";

		public static string MSG_UNABLE_TO_PARSER_VALUE => "Unable to parse value.";

		public static string RES_EXC_NLOC_SETTING => "The setting for the import action is missing.";

		public static string RES_SRV_IMPORT => "Data import";

		public static string SETTING_IMPORT_FILTER => "ImportFilter";

		public static string SETTING_IMPORT_WATCH_DIR => "ImportWatchDir";
	}
}
