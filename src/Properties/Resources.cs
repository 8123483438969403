/*
 * Fixed English texts of the XML import step, as read-only properties that return the same literal
 * on each read.
 */
namespace Properties
{
	/// <summary>
	/// Messages of the XML import step.
	/// </summary>
	public static class Resources
	{
		public static string BackgroundFileImport => "Background file import";

		public static string BackgroundFileImportMissingActionIDException => "The setting actionId is missing.";

		/// <summary>
		/// Takes one argument, the name of the logic view action that was not found.
		/// </summary>
		public static string ERPDataViewLogicViewActionNotFoundException => "Logic view action '{0}' not found.";

		public static string ERPDataLogicLockedFilesException => "Referenced files are locked or cannot be read.";

		public static string ERPDataLogicFilesNotFoundException => "No entities found to import.";
	}
}
