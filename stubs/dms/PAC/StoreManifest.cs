// Stand-in for the PAC package library: the model of a package or DMS store, kept as store.json next to
// the file contents (files/<id>), in a ZIP (.pac) or in a store folder.

using System;
using System.Collections.Generic;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.DMS.PAC
{
	internal sealed class StoreManifest
	{
		public string Project { get; set; }

		public List<StoreFolder> Folders { get; set; } = new List<StoreFolder>();

		public List<StoreFieldGroup> Groups { get; set; } = new List<StoreFieldGroup>();

		/// <summary>
		/// Meta fields; in a store they are the root's meta fields.
		/// </summary>
		public List<StoreField> Fields { get; set; } = new List<StoreField>();

		public List<StoreFile> Files { get; set; } = new List<StoreFile>();

		/// <summary>
		/// Permission rules by entry id (SaveCredRules).
		/// </summary>
		public Dictionary<string, SaveRulesInfo> Rules { get; set; } = new Dictionary<string, SaveRulesInfo>();
	}

	internal sealed class StoreFolder
	{
		public string Id { get; set; }

		/// <summary>
		/// Null for the root (top) folder.
		/// </summary>
		public string ParentId { get; set; }

		public string Name { get; set; }

		public List<StoreFolderField> Fields { get; set; } = new List<StoreFolderField>();

		public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();

		public bool AutomaticOCR { get; set; }

		public bool CreateVersionCreate { get; set; }
	}

	/// <summary>
	/// Flags holds FieldFlags and PacFieldFlags bits.
	/// </summary>
	internal sealed class StoreFolderField
	{
		public string FieldId { get; set; }

		public int Flags { get; set; }

		public int Position { get; set; }
	}

	internal sealed class StoreFieldGroup
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}

	internal sealed class StoreField
	{
		public string Id { get; set; }

		public string GroupId { get; set; }

		public string Name { get; set; }

		public string Type { get; set; }

		public string Config { get; set; }
	}

	internal sealed class StoreFile
	{
		public string Id { get; set; }

		public string FolderId { get; set; }

		public string Name { get; set; }

		public List<PacFieldData> Fields { get; set; } = new List<PacFieldData>();

		public List<StoreVersion> Versions { get; set; } = new List<StoreVersion>();

		public DateTime? Archived { get; set; }

		public bool ArchivedVisible { get; set; }

		public DateTime Created { get; set; }

		public string CreatedBy { get; set; }

		public DateTime? Modified { get; set; }

		public string ModifiedBy { get; set; }

		/// <summary>
		/// True while the file waits for OCR.
		/// </summary>
		public bool Ocr { get; set; }

		/// <summary>
		/// True when the store's user may not see the file: it is listed, but GetFiles reports it as
		/// AccessDenied.
		/// </summary>
		public bool AccessDenied { get; set; }
	}

	internal sealed class StoreVersion
	{
		public string Version { get; set; }

		public List<PacFieldData> Fields { get; set; } = new List<PacFieldData>();

		public DateTime Created { get; set; }
	}
}
