/*
 * Creation stamp and optional modification stamp, each paired with a by-whom string, for one
 * imported file.
 */
using System;

namespace MelnoTec.DMS.Connection.DMSXImport
{
	public struct FileImportDate
	{
		public DateTime Created { get; set; }

		public string CreatedBy { get; set; }

		public DateTime? Modified { get; set; }

		public string ModifiedBy { get; set; }
	}
}
