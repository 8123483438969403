// Stand-in for the ERP client library: one column of rows read by an IDataImporter.
namespace MelnoTec.ERP.Connection
{
	public class DataImportField
	{
		public DataImportField(string internalName)
		{
			InternalName = internalName;
		}

		public string InternalName { get; }
	}
}
