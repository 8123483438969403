namespace MelnoTec.Common
{
	/// <summary>
	/// Default value and flags of one setting, see IConfig.SetDefaultSettings.
	/// </summary>
	public class ConfigDefaultSetting
	{
		public string Name { get; set; }

		public string Value { get; set; }

		public ConfigValueFlag Flags { get; set; }
	}
}
