// Stand-in for the ERP library: the entities of one ResX import transaction; Data names the ERP
// view action they are meant for.
using System.Collections.Generic;
using MelnoTec.Common.ResXImport;

namespace MelnoTec.ERP.Util
{
	public class ResXImportEntityCollection
	{
		public ResXImportEntityCollection(object data)
		{
			Data = data;
		}

		public List<ResXImportEntity> Entities { get; } = new List<ResXImportEntity>();

		public object Data { get; }
	}
}
