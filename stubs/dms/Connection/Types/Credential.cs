// Stand-in for the DMS server's client library: user rights and the permission rules saved on entries.

namespace MelnoTec.DMS.Connection.Types
{
	/// <summary>
	/// Rights of a user in a folder; the store's settings file names them per user.
	/// </summary>
	[System.Flags]
	public enum Credential
	{
		None = 0,
		Visible = 1,
		FolderCreate = 2,
		CanVersion = 4,
		CanAmend = 8,
		CanReplace = 16,
		CanUpload = 32
	}

	public enum CredObjectType
	{
		Placeholder
	}

	/// <summary>
	/// Whom a rule is about, e.g. a placeholder named by a date.
	/// </summary>
	public class CredObject
	{
		public CredObjectType Type { get; set; }

		public string Name { get; set; }
	}

	public class CredRule
	{
		public string ResourceId { get; set; }

		public CredObject Object { get; set; }

		public Credential[] Allowed { get; set; }

		public Credential[] Denied { get; set; }

		public string SourceName { get; set; }

		public string SourceDisplayName { get; set; }
	}

	/// <summary>
	/// The rules of one entry (Object is its id); saving replaces the entry's earlier rules.
	/// </summary>
	public class SaveRulesInfo
	{
		public string Object { get; set; }

		public CredRule[] Rules { get; set; }

		public bool StopInheritance { get; set; }

		public bool HideInaccessible { get; set; }

		public string SourceName { get; set; }

		public string SourceDisplayName { get; set; }
	}
}
