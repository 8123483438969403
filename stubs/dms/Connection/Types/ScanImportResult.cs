// Stand-in for the DMS server's client library: the outcome of a finished scan import (it carries nothing).

namespace MelnoTec.DMS.Connection.Types
{
	public class ScanImportResult
	{
	}
}
