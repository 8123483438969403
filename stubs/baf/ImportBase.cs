// Stand-in for the BAF client library: the parts of an import, a keyed file or keyed text data.
using System.IO;

namespace MelnoTec.BAF.Connection
{
	public abstract class ImportBase
	{
		public string Key { get; set; }
	}

	public class ImportData : ImportBase
	{
		public string Data { get; set; }
	}

	public class ImportFile : ImportBase
	{
		public string Filename { get; set; }

		public Stream Stream { get; set; }
	}
}
