// Stand-in for the ERP library's import entity: an entity type and its field values
// (text, or byte[] for file contents).
using System.Collections.Generic;

namespace MelnoTec.Common.ResXImport
{
	public class ResXImportEntity
	{
		public ResXImportEntity(string type)
		{
			Type = type;
		}

		public string Type { get; }

		public Dictionary<string, object> Fields { get; } = new Dictionary<string, object>();
	}
}
