// Stand-in for the DMS server: a DMSXImport job. It applies an uploaded PAC package (as PacImporter builds
// it) to the store following the package's import.conf (PacImportDescription) and reports a
// PacImportResult, keyed by package file id, in a Completed notification.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.DMS.Connection.DMSXImport;
using MelnoTec.DMS.Connection.REST;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using Newtonsoft.Json;

namespace MelnoTec.DMS.Connection
{
	internal sealed class DMSXImportJob
	{
		internal const int CodeFolderMissing = 1;
		internal const int CodeFileExists = 2;
		internal const int CodeFailed = 3;
		private const int TypeError = 1;

		// Keys and values the program reads and writes by id (ImportProcessorBase).
		private static readonly string ResultKey = ResourceText.GetString(1072003237);
		private static readonly string SuspendReasonKey = ResourceText.GetString(1071984278);
		private static readonly string SuspendNameConflict = ResourceText.GetString(1072003248);
		private static readonly string ResumeConflictActionKey = ResourceText.GetString(1072003290);
		private static readonly string ActionRename = ResourceText.GetString(1071979752);

		private readonly DMSConnection connection;
		private readonly List<Notification> notifications = new List<Notification>();
		private readonly PacImportResult result = new PacImportResult();

		/// <summary>
		/// Package file id and store folder id of each file to apply, in package order.
		/// </summary>
		private readonly List<KeyValuePair<string, string>> work = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// Package field id to store field id.
		/// </summary>
		private readonly Dictionary<string, string> fieldIds = new Dictionary<string, string>();
		private PACFile package;
		private PacImportDescription description;
		private int next;

		/// <summary>
		/// The conflict action given on resume when import.conf names none; null until asked.
		/// </summary>
		private string answer;

		internal DMSXImportJob(DMSConnection connection)
		{
			this.connection = connection;
		}

		private PACFile Store
		{
			get { return connection.Store; }
		}

		internal static string Describe(int code, string message)
		{
			string text = code == CodeFolderMissing ? "Zielordner fehlt" : code == CodeFileExists ? "Datei existiert bereits" : "Import fehlgeschlagen";
			return string.IsNullOrEmpty(message) ? text : text + ": " + message;
		}

		internal void Start(Stream stream)
		{
			try
			{
				package = PACFile.Load(stream);
				StoreFile conf = package.Data.Files.FirstOrDefault(f => f.FolderId == NameResource.PacRootFolderUuid && f.Name == NameResource.DMSXImportInfoMetaFileName)
					?? throw new ServerRESTException("Paket ohne Importbeschreibung.", NameResource.DMSXImportInfoMetaFileName);
				using (StreamReader reader = new StreamReader(new MemoryStream(package.Contents[conf.Id])))
				{
					description = JsonConvert.DeserializeObject<PacImportDescription>(reader.ReadToEnd());
				}
				foreach (StoreField field in package.Data.Fields)
				{
					// The package names fields by number; import.conf gives their metadata names.
					string name = description.MetaDataNameLookUpTable.FirstOrDefault(p => p.Value == field.Name).Key ?? field.Name;
					fieldIds[field.Id] = Store.Data.Fields.FirstOrDefault(f => DMSConnection.Same(f.Name, name))?.Id
						?? Store.CreateField(null, name, field.Type, field.Config);
				}
				StoreFolder data = package.Data.Folders.FirstOrDefault(f => f.ParentId == NameResource.PacRootFolderUuid && f.Name == NameResource.RootPacFolder);
				if (data != null)
				{
					Walk(data, Store.FindFolder(NameResource.PacRootFolderUuid));
				}
				Run();
			}
			catch (Exception e)
			{
				Fail(e);
			}
		}

		/// <summary>
		/// Continues after a name conflict with the conflict action in parameters; without one the
		/// conflicting files fail.
		/// </summary>
		internal void Resume(Dictionary<string, string> parameters)
		{
			answer = parameters != null && parameters.TryGetValue(ResumeConflictActionKey, out string action) ? action : string.Empty;
			try
			{
				Run();
			}
			catch (Exception e)
			{
				Fail(e);
			}
		}

		internal Notification[] TakeNotifications()
		{
			Notification[] taken = notifications.ToArray();
			notifications.Clear();
			return taken;
		}

		private void Run()
		{
			for (; next < work.Count; next++)
			{
				if (!Apply(work[next].Key, work[next].Value))
				{
					notifications.Add(new Notification { Type = NotificationType.Suspended, Values = new Dictionary<string, string> { { SuspendReasonKey, SuspendNameConflict } } });
					return;
				}
			}
			connection.SaveStore();
			notifications.Add(new Notification { Type = NotificationType.Completed, Values = new Dictionary<string, string> { { ResultKey, JsonConvert.SerializeObject(result) } } });
		}

		private void Fail(Exception e)
		{
			notifications.Add(new Notification { Type = NotificationType.Error, Values = new Dictionary<string, string>(), Error = e as ServerRESTException ?? new ServerRESTException(e.Message) });
		}

		/// <summary>
		/// Adds the package folder's fields to the store folder (null: missing, so its files fail), queues
		/// its files and matches its sub-folders by name, creating missing ones when import.conf allows.
		/// </summary>
		private void Walk(StoreFolder source, StoreFolder target)
		{
			foreach (StoreFolderField field in target == null ? new StoreFolderField[0] : source.Fields.ToArray())
			{
				string id = MapField(field.FieldId);
				if (!target.Fields.Any(f => f.FieldId == id))
				{
					target.Fields.Add(new StoreFolderField { FieldId = id, Flags = field.Flags | (int)FieldFlags.IsSearchIndex, Position = target.Fields.Count });
				}
			}
			foreach (StoreFile file in package.Data.Files.Where(f => f.FolderId == source.Id))
			{
				if (target != null)
				{
					work.Add(new KeyValuePair<string, string>(file.Id, target.Id));
				}
				else
				{
					result.AddNonSuccessfull(file.Id, new PacImportNegativeResponse { Code = CodeFolderMissing, Type = TypeError, Message = file.Name });
				}
			}
			foreach (StoreFolder sub in package.Data.Folders.Where(f => f.ParentId == source.Id))
			{
				StoreFolder subTarget = target == null ? null : Store.Data.Folders.FirstOrDefault(f => f.ParentId == target.Id && DMSConnection.Same(f.Name, sub.Name));
				if (subTarget == null && target != null && description.AllowCreateFolder)
				{
					subTarget = Store.FindFolder(Store.CreateFolder(target.Id, sub.Name, null, null));
				}
				Walk(sub, subTarget);
			}
		}

		/// <summary>
		/// Applies one package file; false when a name conflict needs an answer first.
		/// </summary>
		private bool Apply(string packageFile, string folder)
		{
			StoreFile source = package.FindFile(packageFile);
			try
			{
				List<string> names = Store.Data.Files.Where(f => f.FolderId == folder).Select(f => f.Name).ToList();
				StoreFile target = Store.Data.Files.FirstOrDefault(f => f.FolderId == folder && DMSConnection.Same(f.Name, source.Name));
				bool overwrite = target != null;
				string name = source.Name;
				if (overwrite)
				{
					string action = string.IsNullOrEmpty(description.ConflictAction) ? answer : description.ConflictAction;
					if (action == null)
					{
						return false;
					}
					if (action == ActionRename)
					{
						name = FileNameGenerator.GenerateUniqueFileName(name, names);
						target = null;
						overwrite = false;
					}
					else if (action != ConflictAction.ActionCreateNewVersionAndOverwrite)
					{
						result.AddNonSuccessfull(packageFile, new PacImportNegativeResponse { Code = CodeFileExists, Type = TypeError, Message = name });
						return true;
					}
					else if (target.Archived.HasValue)
					{
						// An archived file keeps its content (the program's FileImporter checks the same).
						throw new ServerRESTException("Datei ist archiviert.", name);
					}
				}
				List<PacFieldData> fields = source.Fields.Select(Map).ToList();
				using (MemoryStream content = new MemoryStream(package.Contents[packageFile]))
				{
					if (overwrite)
					{
						Store.SetContent(target.Id, content);
						target.Fields = fields;
						target.Modified = DateTime.Now;
						target.ModifiedBy = connection.UserName;
					}
					else
					{
						target = Store.FindFile(Store.CreateFile(null, folder, name, content, fields.ToArray()));
						target.CreatedBy = connection.UserName;
					}
				}
				// An overwritten file always gets a new version; the package's own version numbers are
				// used with UseFileVersions, else the server numbers them.
				List<StoreVersion> versions = source.Versions.Count == 0 && overwrite ? new List<StoreVersion> { new StoreVersion { Fields = source.Fields } } : source.Versions;
				foreach (StoreVersion version in versions)
				{
					string number = description.VersionMode == VersionMode.UseFileVersions && version.Version != null ? version.Version : connection.NextVersion(target);
					if (target.Versions.Any(v => v.Version == number))
					{
						throw new ServerRESTException("Version existiert bereits.", number);
					}
					Store.CreateVersion(target.Id, number, version.Fields.Select(Map).ToArray(), null);
					target.Fields = version.Fields.Select(Map).ToList();
				}
				target.Archived = source.Archived ?? target.Archived;
				if (description.FileImportDates.TryGetValue(packageFile, out FileImportDate dates))
				{
					target.Created = dates.Created;
					// As CreateFile: dates without a user keep the importing user.
					target.CreatedBy = dates.CreatedBy ?? target.CreatedBy;
					target.Modified = dates.Modified;
					target.ModifiedBy = dates.ModifiedBy;
				}
				target.Ocr |= description.OCRFiles.Contains(packageFile);
				string rules = string.IsNullOrEmpty(description.RulesFieldId) ? null : source.Fields.FirstOrDefault(f => f.FieldId == description.RulesFieldId)?.Data;
				if (rules != null)
				{
					Store.Data.Rules[target.Id] = Rules(target.Id, rules);
				}
				result.AddSuccessfull(packageFile);
			}
			catch (Exception e)
			{
				result.AddNonSuccessfull(packageFile, new PacImportNegativeResponse { Code = CodeFailed, Type = TypeError, Message = e.Message });
			}
			return true;
		}

		/// <summary>
		/// One rule per ';'-separated name in the rules field: the placeholder of that name may see the file.
		/// </summary>
		private SaveRulesInfo Rules(string fileId, string names)
		{
			return new SaveRulesInfo
			{
				Object = fileId,
				SourceName = description.RulesSourceName,
				SourceDisplayName = description.RulesSourceDisplayName,
				Rules = names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(n => new CredRule
				{
					ResourceId = fileId,
					Object = new CredObject { Type = CredObjectType.Placeholder, Name = n.Trim() },
					Allowed = new[] { Credential.Visible },
					Denied = new Credential[0],
					SourceName = description.RulesSourceName,
					SourceDisplayName = description.RulesSourceDisplayName
				}).ToArray()
			};
		}

		private string MapField(string packageFieldId)
		{
			return fieldIds.TryGetValue(packageFieldId, out string id) ? id : packageFieldId;
		}

		private PacFieldData Map(PacFieldData data)
		{
			return new PacFieldData { FieldId = MapField(data.FieldId), Data = data.Data };
		}
	}
}
