/*
 * Returns the named string setting when the config has it, otherwise the given default, and
 * reports through exists which case applied.
 */
using MelnoTec.Common;
using Newtonsoft.Json;

namespace WeldaVik
{
  public static class ConfigExtensions
  {
    public static string GetSettingOrDefault(this IConfig config, string parName, string defaultValue, out bool exists)
    {
      exists = config.HasSetting(parName);
      if (exists)
      {
        return config.GetStringSetting(parName);
      }
      else
      {
        return defaultValue;
      }
    }
  }
}
