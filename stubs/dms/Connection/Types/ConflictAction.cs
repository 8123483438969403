// Stand-in for the DMS server's client library: the conflict actions of a package import (DMSXImport).

namespace MelnoTec.DMS.Connection.Types
{
	public static class ConflictAction
	{
		/// <summary>
		/// An existing file of the same name gets the new content and a new version. Same text as the
		/// program's conflict option read by id.
		/// </summary>
		public static readonly string ActionCreateNewVersionAndOverwrite = ResourceText.GetString(1071979735);
	}
}
