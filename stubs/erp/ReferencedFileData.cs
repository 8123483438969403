// Stand-in for the ERP library: the files an XML import file references (full paths), and whether
// any of them could not be read through the file lock.
using System.Collections.Generic;

namespace MelnoTec.ERP.Util.XmlImporter
{
	public class ReferencedFileData
	{
		public ReferencedFileData(string file, IEnumerable<string> references, bool hasReadError)
		{
			File = file;
			References = references;
			HasReadError = hasReadError;
		}

		public string File { get; }

		public IEnumerable<string> References { get; }

		public bool HasReadError { get; }
	}
}
