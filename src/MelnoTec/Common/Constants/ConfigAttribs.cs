namespace MelnoTec.Common.Constants
{
	/// <summary>
	/// Setting names of the Cloud (DMS connection) section.
	/// </summary>
	public static class ConfigAttribs
	{
		public const string Href = "Href";

		public const string Config = "Config";

		public const string DisplayName = "DisplayName";

		public const string File = "File";

		public const string MachineName = "MachineName";
	}
}
