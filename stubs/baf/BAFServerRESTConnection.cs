// Stand-in for the BAF REST server: the ERP folder named by the file URI baseUrl is the server.
// baf.json there lists the import definitions ([{"ApplicationName", "ApplicationId", "Id"}]);
// PerformImport stores the parts under baf/<applicationId>/<importId>/<time>/: a file under its
// file name, data as <Key>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MelnoTec.BAF.Connection.ServerREST
{
	public class BAFServerRESTConnection : BAFConnection
	{
		private readonly string folder;

		public BAFServerRESTConnection(string dmsId, string erpId, string baseUrl)
		{
			folder = new Uri(baseUrl).LocalPath;
		}

		/// <summary>
		/// Fails when the server folder does not exist.
		/// </summary>
		public override Task InitializeSession()
		{
			return Task.Run(() =>
			{
				if (!Directory.Exists(folder))
				{
					throw new DirectoryNotFoundException("BAF server folder '" + folder + "' not found.");
				}
			});
		}

		public override Task<ImportDefinition[]> GetImports()
		{
			return Task.Run(() => JsonConvert.DeserializeObject<ImportDefinition[]>(File.ReadAllText(Path.Combine(folder, "baf.json"))));
		}

		public override Task PerformImport(string applicationId, string importId, List<ImportBase> data)
		{
			return Task.Run(() =>
			{
				string dir = Path.Combine(folder, "baf", applicationId, importId, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
				Directory.CreateDirectory(dir);
				foreach (ImportBase part in data)
				{
					if (part is ImportFile file)
					{
						using (FileStream target = File.Create(Path.Combine(dir, Path.GetFileName(file.Filename))))
						{
							file.Stream.CopyTo(target);
						}
					}
					else if (part is ImportData text)
					{
						File.WriteAllText(Path.Combine(dir, part.Key + ".json"), text.Data);
					}
				}
			});
		}
	}
}
