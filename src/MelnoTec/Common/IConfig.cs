namespace MelnoTec.Common
{
	/// <summary>
	/// Named settings and nested named sections of a configuration.
	/// </summary>
	public interface IConfig
	{
		string GetStringSetting(string name, string defaultValue = null);

		bool GetBoolSetting(string name, bool defaultValue);

		int GetIntSetting(string name, int defaultValue);

		bool HasSetting(string name);

		bool HasSection(string name);

		/// <summary>
		/// The child section of that name, or null.
		/// </summary>
		IConfig GetSection(string name);

		/// <summary>
		/// The child sections named listName of the child section named section; empty when none.
		/// </summary>
		IConfig[] GetListSetting(string section, string listName);

		/// <summary>
		/// Writes the setting (null removes it) and saves the configuration.
		/// </summary>
		void SaveStringSetting(string name, string value);

		/// <summary>
		/// Records a default value and flags per setting name.
		/// </summary>
		void SetDefaultSettings(ConfigDefaultSetting[] defaults);
	}
}
