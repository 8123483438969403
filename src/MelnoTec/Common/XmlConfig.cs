using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace MelnoTec.Common
{
	/// <summary>
	/// Configuration in an XML file: the root Config element holds Setting (Name, Value) and Section (Name)
	/// elements, and each Section holds the same again. Sections save through the root file.
	/// </summary>
	public class XmlConfig : IConfig
	{
		readonly XElement element;
		readonly string path;

		/// <summary>
		/// Loads the file; throws on a missing file or bad XML. The int (callers pass 30) is not used.
		/// </summary>
		public XmlConfig(string path, int x)
		{
			this.path = path;
			element = XDocument.Load(path).Root;
		}

		/// <summary>
		/// An empty configuration that is kept in memory only.
		/// </summary>
		public XmlConfig(int x)
		{
			element = new XDocument(new XElement("Config")).Root;
		}

		XmlConfig(XElement element, string path)
		{
			this.element = element;
			this.path = path;
		}

		// Defaults are kept on the element, so every XmlConfig over the same section sees them.
		Dictionary<string, ConfigDefaultSetting> Defaults
		{
			get
			{
				var defaults = element.Annotation<Dictionary<string, ConfigDefaultSetting>>();
				if (defaults == null)
				{
					defaults = new Dictionary<string, ConfigDefaultSetting>();
					element.AddAnnotation(defaults);
				}
				return defaults;
			}
		}

		static IEnumerable<XElement> Children(XElement parent, string tag, string name)
		{
			return parent.Elements(tag).Where(e => (string)e.Attribute("Name") == name);
		}

		bool IsEncrypted(string name)
		{
			return Defaults.TryGetValue(name, out ConfigDefaultSetting d) && (d.Flags & ConfigValueFlag.Encrypted) != 0;
		}

		public string GetStringSetting(string name, string defaultValue = null)
		{
			XElement setting = Children(element, "Setting", name).FirstOrDefault();
			if (setting == null)
			{
				return Defaults.TryGetValue(name, out ConfigDefaultSetting d) ? d.Value : defaultValue;
			}
			string value = (string)setting.Attribute("Value") ?? string.Empty;
			if (IsEncrypted(name))
			{
				try
				{
					return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
				}
				catch (Exception)
				{
					// A plain value reads as it stands.
				}
			}
			return value;
		}

		public bool GetBoolSetting(string name, bool defaultValue)
		{
			return bool.TryParse(GetStringSetting(name), out bool value) ? value : defaultValue;
		}

		public int GetIntSetting(string name, int defaultValue)
		{
			return int.TryParse(GetStringSetting(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
		}

		public bool HasSetting(string name)
		{
			return Children(element, "Setting", name).Any();
		}

		public bool HasSection(string name)
		{
			return Children(element, "Section", name).Any();
		}

		public IConfig GetSection(string name)
		{
			XElement section = Children(element, "Section", name).FirstOrDefault();
			return section == null ? null : new XmlConfig(section, path);
		}

		public IConfig[] GetListSetting(string section, string listName)
		{
			XElement parent = Children(element, "Section", section).FirstOrDefault();
			if (parent == null)
			{
				return new IConfig[0];
			}
			return Children(parent, "Section", listName).Select(e => (IConfig)new XmlConfig(e, path)).ToArray();
		}

		public void SaveStringSetting(string name, string value)
		{
			XElement setting = Children(element, "Setting", name).FirstOrDefault();
			if (value == null)
			{
				setting?.Remove();
			}
			else
			{
				if (IsEncrypted(name))
				{
					value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
				}
				if (setting == null)
				{
					setting = new XElement("Setting", new XAttribute("Name", name));
					element.Add(setting);
				}
				setting.SetAttributeValue("Value", value);
			}
			if (path != null)
			{
				element.Document.Save(path);
			}
		}

		public void SetDefaultSettings(ConfigDefaultSetting[] defaults)
		{
			foreach (ConfigDefaultSetting d in defaults)
			{
				Defaults[d.Name] = d;
			}
		}
	}
}
