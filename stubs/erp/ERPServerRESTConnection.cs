// Stand-in for the ERP REST server: a local folder, named by the file URI in info.Token (the DMS
// `Rest-API` plugin value), is the ERP. Its settings file erp.json holds the ERPRootProperties;
// imported rows and ResX import files are stored under imports/ in that folder (a ResX transaction
// whose Data names no view action of erp.json is answered Error). While the session is open, a change
// of erp.json is announced as a SystemConfigurationChanged notification.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.ERP.Connection.ServerConnection;
using Newtonsoft.Json;

namespace MelnoTec.ERP.Connection.ServerREST
{
	public interface IERPServerRESTConnectionInfo : IERPServerConnectionInfo
	{
		string Token { get; }
	}

	public class ERPServerRESTConnection : ERPConnection
	{
		private readonly string folder;
		private bool connected;
		private FileSystemWatcher watcher;

		public ERPServerRESTConnection(IERPServerRESTConnectionInfo info)
		{
			folder = new Uri(info.Token).LocalPath;
		}

		/// <summary>
		/// Opens the session; throws when the settings file can't be read.
		/// </summary>
		public override void InitializeSession()
		{
			GetRootProperties();
			connected = true;
			watcher = new FileSystemWatcher(folder, "erp.json");
			watcher.Changed += OnSettingsChanged;
			watcher.Created += OnSettingsChanged;
			watcher.Renamed += OnSettingsChanged;
			watcher.EnableRaisingEvents = true;
		}

		public override void ConnectionDisconnected()
		{
			connected = false;
			watcher?.Dispose();
			watcher = null;
		}

		public override void Dispose()
		{
			ConnectionDisconnected();
		}

		/// <summary>
		/// Reads the settings file each time, so a changed file shows on the next read.
		/// </summary>
		public override ERPRootProperties GetRootProperties()
		{
			return JsonConvert.DeserializeObject<ERPRootProperties>(File.ReadAllText(Path.Combine(folder, "erp.json")));
		}

		/// <summary>
		/// Writes the rows to imports/&lt;name&gt;-&lt;time&gt;.json.
		/// </summary>
		public override Task ImportData(string name, int index, string[] fields, string[][] rows, object x)
		{
			return Task.Run(() =>
			{
				var data = new { Name = name, DialogRef = index, Fields = fields, Rows = rows };
				File.WriteAllText(NewImportPath(name, ".json"), JsonConvert.SerializeObject(data, Formatting.Indented));
			});
		}

		/// <summary>
		/// Stores the ResX import file under imports/ and answers each of its transactions: Success, or
		/// Error when its Data names no view action of the ERP.
		/// </summary>
		public override Task<ResXImportResult[]> ImportEntities(Stream stream, IProgressStatus progress)
		{
			return Task.Run(() =>
			{
				string path = NewImportPath("entities", ".xml");
				using (FileStream file = File.Create(path))
				{
					stream.CopyTo(file);
				}

				var actions = (GetRootProperties().RootActions ?? new List<ERPViewAction>()).Select(a => a.ActionName).ToList();
				return XDocument.Load(path).Root.Elements("Transaction")
					.Select(t => actions.Contains((string)t.Attribute("Data"))
						? new ResXImportResult((string)t.Attribute("Id"), RequestResultType.Success, null)
						: new ResXImportResult((string)t.Attribute("Id"), RequestResultType.Error, new InvalidOperationException("The ERP has no view action '" + (string)t.Attribute("Data") + "'.")))
					.ToArray();
			});
		}

		private void OnSettingsChanged(object sender, FileSystemEventArgs e)
		{
			Notify(new Notification { Type = NotificationType.SystemConfigurationChanged });
		}

		private string NewImportPath(string name, string extension)
		{
			if (!connected)
			{
				throw new InvalidOperationException("The ERP session is not open.");
			}

			string dir = Directory.CreateDirectory(Path.Combine(folder, "imports")).FullName;
			return Path.Combine(dir, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + extension);
		}
	}
}
