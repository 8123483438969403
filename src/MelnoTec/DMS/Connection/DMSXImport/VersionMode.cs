/*
 * Two version-handling choices; DefaultServerIncrement, being first, is the default value.
 */
namespace MelnoTec.DMS.Connection.DMSXImport
{
	public enum VersionMode
	{
		DefaultServerIncrement,
		UseFileVersions
	}
}
