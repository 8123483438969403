// Stand-in for the DMS server's client: a DMS store on local storage. The Cloud section's Href is a file
// URI: a folder is a store (store.json, settings.json, files/<id>), a file ending in .pac is a store kept in
// one PAC package (PACConnection). The store is loaded at login and written back after each change.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.DMSXImport;
using MelnoTec.DMS.Connection.REST;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using Newtonsoft.Json;

namespace MelnoTec.DMS.Connection
{
	public class DMSConnection : IDisposable
	{
		public const string NO_CUSTOM_CREDENTIAL_TYPE = "NO_CUSTOM_CREDENTIAL_TYPE";
		public const string NO_DATE_COMPARISON_ON_SEARCH_EXPRESSION = "NO_DATE_COMPARISON_ON_SEARCH_EXPRESSION";
		public const string SCAN_IMPORT = "SCAN_IMPORT";

		/// <summary>
		/// Folder configuration entries named by this prefix and a field id hold default metadata.
		/// </summary>
		private const string DefaultPrefix = "default:";
		private const Credential AllRights = Credential.Visible | Credential.FolderCreate | Credential.CanVersion | Credential.CanAmend | Credential.CanReplace | Credential.CanUpload;

		/// <summary>
		/// Locked entries of all connections of the process, as store path + "|" + id.
		/// </summary>
		private static readonly HashSet<string> locks = new HashSet<string>();
		private readonly Dictionary<string, string> clientPlugins;
		private readonly Dictionary<int, DMSXImportJob> jobs = new Dictionary<int, DMSXImportJob>();
		private StoreSettings settings;
		private Credential rights;

		internal DMSConnection(string uri, Dictionary<string, string> plugins)
		{
			Uri = uri;
			ConnectionUri = new System.Uri(uri).AbsoluteUri;
			LocalPath = new System.Uri(uri).LocalPath;
			Name = Path.GetFileName(LocalPath.TrimEnd('/', '\\'));
			clientPlugins = plugins ?? new Dictionary<string, string>();
		}

		public ConnectionConfiguration Configuration { get; private set; }

		/// <summary>
		/// The store's plugins, then the client's options the store does not name.
		/// </summary>
		public PluginConfiguration[] PluginConfig { get; private set; }

		public string ConnectionUri { get; }

		public string UserName { get; private set; }

		public string Name { get; }

		public string Uri { get; }

		internal string LocalPath { get; }

		internal PACFile Store { get; private set; }

		/// <summary>
		/// Default field values from the folder's "default:" + field id configuration entries; "{name}"
		/// in a value stands for the file name without extension.
		/// </summary>
		public static FieldData[] GetDefaultMetadata(FolderInfo folder, string path, object extra = null)
		{
			return (folder?.Configuration ?? new Dictionary<string, string>())
				.Where(c => c.Key.StartsWith(DefaultPrefix, StringComparison.OrdinalIgnoreCase))
				.Select(c => new FieldData { FieldId = c.Key.Substring(DefaultPrefix.Length), Data = (c.Value ?? string.Empty).Replace("{name}", Path.GetFileNameWithoutExtension(path ?? string.Empty)) })
				.ToArray();
		}

		/// <summary>
		/// Locks the entries; a locked entry throws unless force. doSetDefaultMetadata adds the folder's
		/// default metadata to locked files that lack those fields.
		/// </summary>
		public EntryLock AcquireLock(string[] ids, bool force = false, bool doSetDefaultMetadata = true)
		{
			string[] keys = ids.Select(id => LocalPath + "|" + (id ?? string.Empty)).ToArray();
			lock (locks)
			{
				if (!force && keys.Any(locks.Contains))
				{
					throw new ServerRESTException("Eintrag ist gesperrt.", string.Join(", ", ids));
				}
				locks.UnionWith(keys);
			}
			if (doSetDefaultMetadata)
			{
				foreach (StoreFile file in ids.Select(Store.FindFile).Where(f => f != null))
				{
					file.Fields.AddRange(GetDefaultMetadata(GetFolder(file.FolderId), file.Name)
						.Where(d => !file.Fields.Any(f => f.FieldId == d.FieldId))
						.Select(d => new PacFieldData { FieldId = d.FieldId, Data = d.Data }));
				}
				SaveStore();
			}
			return new EntryLock(() =>
			{
				lock (locks)
				{
					locks.ExceptWith(keys);
				}
			});
		}

		public string CreateFolder(string parentId, FolderInfo folder, FileSystemEditOptions options)
		{
			Need(Credential.FolderCreate);
			string parent = FindFolder(parentId).Id;
			if (Store.Data.Folders.Any(f => f.ParentId == parent && Same(f.Name, folder.Name)))
			{
				throw new ServerRESTException("Ordner existiert bereits.", folder.Name);
			}
			string id = Store.CreateFolder(parent, folder.Name, null, null);
			SetFolder(Store.FindFolder(id), folder);
			SaveStore();
			return id;
		}

		/// <summary>
		/// Folders, files and (at the root) meta fields as types asks, with the user's rights; a user
		/// without Visible gets PermissionDenied.
		/// </summary>
		public EntriesResult GetChildEntries(string id, FileSystemEntryType types)
		{
			string folder = FindFolder(id).Id;
			EntriesResult result = new EntriesResult { Credentials = new[] { rights } };
			if (!rights.HasFlag(Credential.Visible))
			{
				result.PermissionDenied = true;
				return result;
			}
			List<FileSystemEntry> entries = new List<FileSystemEntry>();
			if (types.HasFlag(FileSystemEntryType.Folder))
			{
				entries.AddRange(Store.Data.Folders.Where(f => f.ParentId == folder).Select(f => Entry(f.Id, f.Name, FileSystemEntryType.Folder)));
			}
			if (types.HasFlag(FileSystemEntryType.File))
			{
				entries.AddRange(Store.Data.Files.Where(f => f.FolderId == folder).Select(f => Entry(f.Id, f.Name, FileSystemEntryType.File)));
			}
			if (types.HasFlag(FileSystemEntryType.Archive) && folder == NameResource.PacRootFolderUuid)
			{
				entries.AddRange(Store.Data.Fields.Select(f => Entry(f.Id, f.Name, FileSystemEntryType.Archive)));
			}
			result.Entries = entries.ToArray();
			return result;
		}

		/// <summary>
		/// The root's meta fields of these ids; unknown ids are left out.
		/// </summary>
		public MetaField[] GetFieldData(string[] ids)
		{
			return ids.Select(id => Store.Data.Fields.FirstOrDefault(f => f.Id == id)).Where(f => f != null)
				.Select(f => new MetaField { Name = f.Name, Type = f.Type, Config = f.Config }).ToArray();
		}

		public FolderInfo GetFolder(string id)
		{
			StoreFolder folder = FindFolder(id);
			return new FolderInfo
			{
				Id = folder.Id,
				Name = folder.Name,
				Configuration = new Dictionary<string, string>(folder.Configuration),
				AutomaticOCR = folder.AutomaticOCR,
				CreateVersionCreate = folder.CreateVersionCreate,
				Fields = folder.Fields.Select(f => new FolderField { FieldId = f.FieldId, Flags = (FieldFlags)f.Flags, Position = f.Position }).ToArray()
			};
		}

		public void ModifyFolder(FolderInfo folder, FileSystemEditOptions options)
		{
			SetFolder(FindFolder(folder.Id), folder);
			SaveStore();
		}

		/// <summary>
		/// Sets the archive date; isVisibleInNav is kept with it.
		/// </summary>
		public void ArchiveFile(string fileId, DateTime date, bool isVisibleInNav, FileSystemEditOptions options)
		{
			StoreFile file = FindFile(fileId);
			Store.ArchiveFile(file.Id, date);
			file.ArchivedVisible = isVisibleInNav;
			SaveStore();
		}

		/// <summary>
		/// Uploads a file with its metadata; dates (or now and the user) become its created/modified data.
		/// </summary>
		public string CreateFile(IProgressStatus progress, string folderId, string name, Stream stream, FieldData[] fields, FileSystemEditOptions options, FileImportDates dates)
		{
			Need(Credential.CanUpload);
			string folder = FindFolder(folderId).Id;
			if (Store.Data.Files.Any(f => f.FolderId == folder && Same(f.Name, name)))
			{
				throw new ServerRESTException("Datei existiert bereits.", name);
			}
			string id = Store.CreateFile(progress, folder, name, stream, ToPac(fields));
			StoreFile file = Store.FindFile(id);
			file.Created = dates?.Created ?? file.Created;
			file.CreatedBy = dates?.CreatedBy ?? UserName;
			file.Modified = dates?.Modified;
			file.ModifiedBy = dates?.ModifiedBy;
			SaveStore();
			return id;
		}

		/// <summary>
		/// Adds a version (which must be new); its field data becomes the file's. addOcrFinished ends a
		/// waiting OCR.
		/// </summary>
		public void CreateVersion(VersionInfo version, bool addOcrFinished, FileSystemEditOptions options)
		{
			StoreFile file = FindFile(version.Id);
			if (file.Versions.Any(v => v.Version == version.Version))
			{
				throw new ServerRESTException("Version existiert bereits.", version.Version);
			}
			Store.CreateVersion(file.Id, version.Version, ToPac(version.FieldData), null);
			file.Fields = ToPac(version.FieldData).ToList();
			file.Ocr &= !addOcrFinished;
			SaveStore();
		}

		public FileDataInfo GetFile(string id)
		{
			return ToInfo(FindFile(id));
		}

		/// <summary>
		/// Field data without Version goes to the file, the rest to the version it names.
		/// </summary>
		public void ModifyFile(FileDataInfo file, FileSystemEditOptions options)
		{
			StoreFile target = FindFile(file.Id);
			target.Name = string.IsNullOrEmpty(file.Name) ? target.Name : file.Name;
			foreach (IGrouping<string, FieldData> group in (file.FieldData ?? new FieldData[0]).GroupBy(d => d.Version))
			{
				List<PacFieldData> values = ToPac(group.ToArray()).ToList();
				if (group.Key == null)
				{
					target.Fields = values;
				}
				else
				{
					(target.Versions.FirstOrDefault(v => v.Version == group.Key) ?? throw new ServerRESTException("Version nicht gefunden.", group.Key)).Fields = values;
				}
			}
			Touch(target);
			SaveStore();
		}

		public void UpdateFile(IProgressStatus progress, string id, Stream stream, FileSystemEditOptions options)
		{
			StoreFile file = FindFile(id);
			Store.SetContent(file.Id, stream);
			Touch(file);
			SaveStore();
			progress?.SetStatus(1000, file.Name);
		}

		/// <summary>
		/// Applies an uploaded PAC package (see DMSXImportJob) and returns the job's id; its outcome comes
		/// through GetJobNotifications. jobType and packageName are not needed by the stand-in.
		/// </summary>
		public int DMSXImport(string jobType, Stream stream, string packageName)
		{
			int id = jobs.Count + 1;
			DMSXImportJob job = new DMSXImportJob(this);
			jobs.Add(id, job);
			job.Start(stream);
			return id;
		}

		/// <summary>
		/// The job's notifications since the last call.
		/// </summary>
		public Notification[] GetJobNotifications(int jobId)
		{
			return Job(jobId).TakeNotifications();
		}

		public string ParseDMSXImportResult(int type, int code, string message)
		{
			return DMSXImportJob.Describe(code, message);
		}

		public void ResumeBackgroundJob(int jobId, Dictionary<string, string> parameters)
		{
			Job(jobId).Resume(parameters);
		}

		/// <summary>
		/// The files of these ids; unknown ids are left out.
		/// </summary>
		public FileDataInfo[] GetFiles(string[] ids, GetFilesFlag flags)
		{
			return ids.Select(Store.FindFile).Where(f => f != null).Select(ToInfo).ToArray();
		}

		/// <summary>
		/// Every version of these files; withFieldData false leaves their field data out.
		/// </summary>
		public VersionInfo[] GetVersions(string[] ids, bool withFieldData)
		{
			return ids.Select(Store.FindFile).Where(f => f != null)
				.SelectMany(f => f.Versions.Select(v => new VersionInfo { Id = f.Id, Version = v.Version, FieldData = withFieldData ? ToFieldData(v.Fields, f.Id, v.Version) : null }))
				.ToArray();
		}

		/// <summary>
		/// Replaces the rules of each entry (file or folder).
		/// </summary>
		public void SaveCredRules(SaveRulesInfo[] rules)
		{
			foreach (SaveRulesInfo info in rules)
			{
				if (Store.FindFile(info.Object) == null && Store.FindFolder(info.Object) == null)
				{
					throw new ServerRESTException("Eintrag nicht gefunden.", info.Object);
				}
				Store.Data.Rules[info.Object] = info;
			}
			SaveStore();
		}

		/// <summary>
		/// The folder of a path below the root ("a/b" or "a\b"); an empty path is the root.
		/// </summary>
		public PathResult ResolvePath(string path)
		{
			string id = NameResource.PacRootFolderUuid;
			foreach (string part in (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
			{
				id = Store.Data.Folders.FirstOrDefault(f => f.ParentId == id && Same(f.Name, part))?.Id
					?? throw new ServerRESTException("Pfad nicht gefunden.", path);
			}
			return new PathResult { Id = id };
		}

		/// <summary>
		/// Stores the scan (a PDF) in the settings' scan folder as Scan_date_time.pdf, waiting for OCR.
		/// </summary>
		public BackgroundTask<ScanImportResult> ScanImport(Stream stream, object options)
		{
			return new BackgroundTask<ScanImportResult>(task =>
			{
				try
				{
					task.Report("Scan-Import", new Dictionary<string, string> { { "type", "pdf" } });
					string folder = NameResource.PacRootFolderUuid;
					foreach (string part in settings.ScanFolder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
					{
						folder = Store.Data.Folders.FirstOrDefault(f => f.ParentId == folder && Same(f.Name, part))?.Id
							?? Store.CreateFolder(folder, part, null, null);
					}
					List<string> names = Store.Data.Files.Where(f => f.FolderId == folder).Select(f => f.Name).ToList();
					string name = "Scan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".pdf";
					name = names.Any(n => Same(n, name)) ? FileNameGenerator.GenerateUniqueFileName(name, names) : name;
					StoreFile file = Store.FindFile(Store.CreateFile(null, folder, name, stream, null));
					file.CreatedBy = UserName;
					file.Ocr = true;
					SaveStore();
					task.Report(false, "Scan gespeichert: " + settings.ScanFolder + "/" + name);
					return new ScanImportResult();
				}
				catch (Exception e)
				{
					task.Report(true, e.Message);
					throw;
				}
			});
		}

		public void Dispose()
		{
			Store?.Dispose();
			Store = null;
			jobs.Clear();
		}

		/// <summary>
		/// Loads the store and its settings and checks the user (see LoginHelper.PerformLogin).
		/// </summary>
		internal bool Login(string user, string password, bool credentialsRequired)
		{
			Store = LoadStore();
			settings = string.IsNullOrEmpty(Store.Settings) ? new StoreSettings() : JsonConvert.DeserializeObject<StoreSettings>(Store.Settings);
			StoreUser account = settings.Users.FirstOrDefault(u => Same(u.Name, user));
			if (account == null ? credentialsRequired || settings.Users.Count > 0 : (account.Password ?? string.Empty) != (password ?? string.Empty))
			{
				return false;
			}
			UserName = account?.Name ?? user;
			rights = account?.Credentials == null ? AllRights : account.Credentials.Aggregate(Credential.None, (all, c) => all | c);
			Configuration = new ConnectionConfiguration(settings);
			PluginConfig = settings.Plugins.Concat(clientPlugins.Where(p => !settings.Plugins.ContainsKey(p.Key)))
				.Select(p => new PluginConfiguration(p.Key, p.Value)).ToArray();
			return true;
		}

		internal virtual PACFile LoadStore()
		{
			return PACFile.LoadFolder(LocalPath);
		}

		internal virtual void SaveStore()
		{
			Store.SaveFolder(LocalPath);
		}

		/// <summary>
		/// The next version number of a file: its highest version plus the settings' increment.
		/// </summary>
		internal string NextVersion(StoreFile file)
		{
			CKVersion version = new CKVersion(MaxVersion(file));
			version.AddVersion(new CKVersion(Configuration.DefaultVersionIncrement), Configuration.DisplayedVersionFields);
			return version.ToString();
		}

		internal static bool Same(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		private DMSXImportJob Job(int jobId)
		{
			return jobs.TryGetValue(jobId, out DMSXImportJob job) ? job : throw new ServerRESTException("Auftrag nicht gefunden.", jobId.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// A folder by id; null or empty is the root.
		/// </summary>
		private StoreFolder FindFolder(string id)
		{
			return Store.FindFolder(string.IsNullOrEmpty(id) ? NameResource.PacRootFolderUuid : id) ?? throw new ServerRESTException("Ordner nicht gefunden.", id);
		}

		private StoreFile FindFile(string id)
		{
			return Store.FindFile(id) ?? throw new ServerRESTException("Datei nicht gefunden.", id);
		}

		private void Need(Credential right)
		{
			if (!rights.HasFlag(right))
			{
				throw new ServerRESTException("Zugriff verweigert.", right.ToString());
			}
		}

		private void Touch(StoreFile file)
		{
			file.Modified = DateTime.Now;
			file.ModifiedBy = UserName;
		}

		private FileDataInfo ToInfo(StoreFile file)
		{
			List<string> path = new List<string>();
			for (StoreFolder folder = Store.FindFolder(file.FolderId); folder?.ParentId != null; folder = Store.FindFolder(folder.ParentId))
			{
				path.Insert(0, folder.Name);
			}
			return new FileDataInfo
			{
				Id = file.Id,
				Name = file.Name,
				Path = path.Count == 0 ? string.Empty : Path.Combine(path.ToArray()),
				MaxVersion = MaxVersion(file),
				FieldData = ToFieldData(file.Fields, file.Id, null),
				Archived = file.Archived,
				OnLastVersion = file.Versions.Count > 0,
				AccessDenied = file.AccessDenied || !rights.HasFlag(Credential.Visible)
			};
		}

		private static void SetFolder(StoreFolder target, FolderInfo folder)
		{
			target.Name = string.IsNullOrEmpty(folder.Name) ? target.Name : folder.Name;
			target.Configuration = new Dictionary<string, string>(folder.Configuration ?? new Dictionary<string, string>());
			target.AutomaticOCR = folder.AutomaticOCR;
			target.CreateVersionCreate = folder.CreateVersionCreate;
			target.Fields = (folder.Fields ?? new FolderField[0]).Select(f => new StoreFolderField { FieldId = f.FieldId, Flags = (int)f.Flags, Position = f.Position }).ToList();
		}

		/// <summary>
		/// The highest version as the file's version list names it (so it equals that VersionInfo.Version),
		/// "0.0.0.0" for a file without versions.
		/// </summary>
		private static string MaxVersion(StoreFile file)
		{
			return file.Versions.Select(v => v.Version).OrderBy(VersionKey).LastOrDefault() ?? CKVersion.Zero.ToString();
		}

		private static (int, int, int, int) VersionKey(string text)
		{
			CKVersion version = new CKVersion(text);
			return (version.Major, version.Minor, version.Patch, version.Build);
		}

		private static FileSystemEntry Entry(string id, string name, FileSystemEntryType type)
		{
			return new FileSystemEntry { Id = id, Name = name, Type = type };
		}

		private static PacFieldData[] ToPac(FieldData[] fields)
		{
			return (fields ?? new FieldData[0]).Select(f => new PacFieldData { FieldId = f.FieldId, Data = f.Data }).ToArray();
		}

		private static FieldData[] ToFieldData(IEnumerable<PacFieldData> fields, string fileId, string version)
		{
			return fields.Select(f => new FieldData { FieldId = f.FieldId, Data = f.Data, FileId = fileId, Version = version }).ToArray();
		}
	}

	public static class DMSConnectionFactory
	{
		/// <summary>
		/// A connection to the store at uri (a file URI): PACConnection for a .pac file, else a folder
		/// store. config, configEncrypted, user and x name the client, which the stand-in does not need.
		/// </summary>
		public static DMSConnection GetConnection(string uri, string config, string configEncrypted, Dictionary<string, string> plugins, string user, object x)
		{
			return new System.Uri(uri).LocalPath.EndsWith(".pac", StringComparison.OrdinalIgnoreCase)
				? new PACConnection(uri, plugins)
				: new DMSConnection(uri, plugins);
		}
	}
}
