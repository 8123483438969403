/*
 * Parses an INI file once, in the constructor, into case-insensitive dictionaries from section
 * name to key to value, read through Sections. Lines are trimmed, a [name] line selects the
 * current section, key=value lines fill it, and other lines are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelnoTec.Common
{
	/// <summary>
	/// Reads an INI file of [section] and key=value lines; names compare ignoring case. A missing file has no sections.
	/// </summary>
	public class IniConfig
	{
		public IniConfig(string path)
		{
			Sections = new SectionCollection();
			if (!File.Exists(path))
			{
				return;
			}
			ConfigSection section = null;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					string name = line.Substring(1, line.Length - 2).Trim();
					// A repeated header reopens the same section, so its keys merge with the
					// earlier ones.
					if (!Sections.items.TryGetValue(name, out section))
					{
						section = new ConfigSection();
						Sections.items[name] = section;
					}
				}
				else if (section != null && eq > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
				{
					// Lines before any header, lines without "=" or starting with it, and comment
					// lines are dropped; a repeated key keeps its last value. Example: "a = b=c"
					// stores a as "b=c".
					section.values[line.Substring(0, eq).Trim()] = new ConfigValue(line.Substring(eq + 1).Trim());
				}
			}
		}

		public SectionCollection Sections { get; }

		public class SectionCollection
		{
			internal readonly Dictionary<string, ConfigSection> items = new Dictionary<string, ConfigSection>(StringComparer.OrdinalIgnoreCase);

			public bool HasSection(string name)
			{
				return items.ContainsKey(name);
			}

			/// <summary>
			/// An unknown name throws KeyNotFoundException, so check HasSection first.
			/// </summary>
			public ConfigSection this[string name] => items[name];
		}

		public class ConfigSection
		{
			internal readonly Dictionary<string, ConfigValue> values = new Dictionary<string, ConfigValue>(StringComparer.OrdinalIgnoreCase);

			public bool HasValue(string name)
			{
				return values.ContainsKey(name);
			}

			public ConfigValue this[string name] => values[name];
		}

		public class ConfigValue
		{
			internal ConfigValue(string value)
			{
				Value = value;
			}

			public string Value { get; }
		}
	}
}
