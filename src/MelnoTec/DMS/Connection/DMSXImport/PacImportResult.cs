/*
 * Outcome of an import: ids that succeeded in a list, and failed ids mapped to their negative
 * response; version starts at 1.
 */
using System.Collections.Generic;

namespace MelnoTec.DMS.Connection.DMSXImport
{
	public class PacImportResult
	{
		public int Version { get; set; } = 1;

		public List<string> Successfull { get; set; } = new List<string>();

		public Dictionary<string, PacImportNegativeResponse> NonSuccessfull { get; set; } = new Dictionary<string, PacImportNegativeResponse>();

		internal void AddSuccessfull(string id)
		{
			Successfull.Add(id);
		}

		internal void AddNonSuccessfull(string id, PacImportNegativeResponse response)
		{
			// Dictionary.Add throws if the same id is reported as failed twice.
			NonSuccessfull.Add(id, response);
		}
	}
}
