using System.Linq;

namespace MelnoTec.Common
{
	/// <summary>
	/// Reads MainConfig first, then SubConfig. Writes and defaults go to MainConfig.
	/// </summary>
	public class MergedConfig : IConfig
	{
		public MergedConfig(IConfig main, IConfig sub)
		{
			MainConfig = main;
			SubConfig = sub;
		}

		public IConfig MainConfig { get; }

		public IConfig SubConfig { get; }

		// The config that answers for a setting: main unless only sub has it.
		IConfig Pick(string name)
		{
			return MainConfig.HasSetting(name) || !SubConfig.HasSetting(name) ? MainConfig : SubConfig;
		}

		public string GetStringSetting(string name, string defaultValue = null)
		{
			return Pick(name).GetStringSetting(name, defaultValue);
		}

		public bool GetBoolSetting(string name, bool defaultValue)
		{
			return Pick(name).GetBoolSetting(name, defaultValue);
		}

		public int GetIntSetting(string name, int defaultValue)
		{
			return Pick(name).GetIntSetting(name, defaultValue);
		}

		public bool HasSetting(string name)
		{
			return MainConfig.HasSetting(name) || SubConfig.HasSetting(name);
		}

		public bool HasSection(string name)
		{
			return MainConfig.HasSection(name) || SubConfig.HasSection(name);
		}

		/// <summary>
		/// A section both configs have is merged the same way (main first).
		/// </summary>
		public IConfig GetSection(string name)
		{
			if (!MainConfig.HasSection(name))
			{
				return SubConfig.GetSection(name);
			}
			if (!SubConfig.HasSection(name))
			{
				return MainConfig.GetSection(name);
			}
			return new MergedConfig(MainConfig.GetSection(name), SubConfig.GetSection(name));
		}

		public IConfig[] GetListSetting(string section, string listName)
		{
			return MainConfig.GetListSetting(section, listName).Concat(SubConfig.GetListSetting(section, listName)).ToArray();
		}

		public void SaveStringSetting(string name, string value)
		{
			MainConfig.SaveStringSetting(name, value);
		}

		public void SetDefaultSettings(ConfigDefaultSetting[] defaults)
		{
			MainConfig.SetDefaultSettings(defaults);
		}
	}
}
