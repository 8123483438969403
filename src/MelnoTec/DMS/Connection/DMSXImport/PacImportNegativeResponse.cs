/*
 * Failure entry for one item: numeric code, numeric type and a message.
 */
namespace MelnoTec.DMS.Connection.DMSXImport
{
	public class PacImportNegativeResponse
	{
		public int Code { get; set; }

		public int Type { get; set; }

		public string Message { get; set; }
	}
}
