// Stand-in for the DMS server's client library: a DMS kept in one PAC package (an Href ending in .pac);
// the store is read from and written back to that file.

using System.Collections.Generic;
using MelnoTec.DMS.Connection;

namespace MelnoTec.DMS.PAC
{
	public class PACConnection : DMSConnection
	{
		internal PACConnection(string uri, Dictionary<string, string> plugins)
			: base(uri, plugins)
		{
		}

		internal override PACFile LoadStore()
		{
			return PACFile.Open(LocalPath);
		}

		internal override void SaveStore()
		{
			Store.SaveTo(null, LocalPath);
		}
	}
}
