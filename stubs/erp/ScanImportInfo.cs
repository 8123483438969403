// Stand-in for the ERP library: one scanned PDF found by PDFExtractor.
namespace MelnoTec.ERP.Util.ScanImporter
{
	public class ScanImportInfo
	{
		public ScanImportInfo(string file)
		{
			File = file;
		}

		public string File { get; }
	}
}
