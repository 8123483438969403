// Stand-in for the BAF client library: an import definition, as listed in baf.json.
namespace MelnoTec.BAF.Connection
{
	public class ImportDefinition
	{
		public string ApplicationName { get; set; }

		public string ApplicationId { get; set; }

		public string Id { get; set; }
	}
}
