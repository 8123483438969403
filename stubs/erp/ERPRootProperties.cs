// Stand-in for the ERP client library: the settings an ERP session offers.
// ERPServerRESTConnection reads them from the JSON settings file erp.json (an ERPRootProperties object).
using System.Collections.Generic;

namespace MelnoTec.ERP.Connection
{
	public class ERPRootProperties
	{
		public List<ERPViewAction> RootActions { get; set; }

		public TableWithImportConfig[] ImportConfiguration { get; set; }
	}

	public enum ERPActionType
	{
		Logic,
		PictureGridPage,
		ImportData
	}

	public class ERPViewAction
	{
		public string ActionName { get; set; }

		public ERPActionType ActionType { get; set; }

		public string ActionParameter { get; set; }

		public int DialogRef { get; set; }
	}

	public class TableWithImportConfig
	{
		public string Table { get; set; }

		public ERPFileImportConfig[] ImportConfig { get; set; }
	}

	/// <summary>
	/// Type names a DataImporterFactory importer (e.g. "csv"), Config holds its settings.
	/// </summary>
	public class ERPFileImportConfig
	{
		public string Name { get; set; }

		public string Type { get; set; }

		public string Config { get; set; }
	}
}
