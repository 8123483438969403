using System;
using System.Linq;

namespace MelnoTec.Common
{
	public static class IConfigExt
	{
		/// <summary>
		/// The default when the setting is missing, empty or whitespace.
		/// </summary>
		public static string GetStringSettingNonEmpty(this IConfig config, string name, string defaultValue)
		{
			string value = config.GetStringSetting(name);
			return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
		}

		/// <summary>
		/// The setting split by the separator, entries trimmed, empty ones dropped; empty when missing.
		/// </summary>
		public static string[] GetSplitListSetting(this IConfig config, string name, char separator)
		{
			string value = config.GetStringSetting(name);
			if (value == null)
			{
				return Array.Empty<string>();
			}
			return value.Split(separator).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
		}

		public static bool GetBoolSetting(this IConfig config, string name, bool defaultValue)
		{
			return config.GetBoolSetting(name, defaultValue);
		}
	}
}
