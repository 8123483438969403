// Stand-in for the DMS server's client library: the store's settings as the client sees them after login,
// and the settings file (settings.json) they come from.

using System.Collections.Generic;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.DMS.Connection
{
	public class ConnectionConfiguration
	{
		internal ConnectionConfiguration(StoreSettings settings)
		{
			Permissions = settings.Permissions ?? new string[0];
			DefaultVersionIncrement = settings.DefaultVersionIncrement;
			DisplayedVersionFields = settings.DisplayedVersionFields;
		}

		/// <summary>
		/// Permission names such as DMSConnection.SCAN_IMPORT.
		/// </summary>
		public string[] Permissions { get; }

		/// <summary>
		/// Added to a file's highest version when the server numbers a new version.
		/// </summary>
		public string DefaultVersionIncrement { get; }

		public int DisplayedVersionFields { get; }
	}

	public class PluginConfiguration
	{
		internal PluginConfiguration(string key, string value)
		{
			Key = key;
			Value = value;
		}

		public string Key { get; }

		public string Value { get; }
	}

	/// <summary>
	/// settings.json of a store (in the store folder or as an entry of the .pac file).
	/// </summary>
	internal sealed class StoreSettings
	{
		public List<StoreUser> Users { get; set; } = new List<StoreUser>();

		public string[] Permissions { get; set; } = new string[0];

		public Dictionary<string, string> Plugins { get; set; } = new Dictionary<string, string>();

		public string DefaultVersionIncrement { get; set; } = "1.0.0.0";

		public int DisplayedVersionFields { get; set; } = 2;

		/// <summary>
		/// Path below the root where ScanImport puts scans; created when missing.
		/// </summary>
		public string ScanFolder { get; set; } = "Scan";
	}

	/// <summary>
	/// A user; without Credentials the user has every right.
	/// </summary>
	internal sealed class StoreUser
	{
		public string Name { get; set; }

		public string Password { get; set; }

		public Credential[] Credentials { get; set; }
	}
}
