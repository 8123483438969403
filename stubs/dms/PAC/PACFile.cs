// Stand-in for the PAC package library: a PAC package is a ZIP holding store.json (folders, meta fields,
// files with field data, versions and archive dates), settings.json (only in a DMS store) and the file
// contents as files/<id>. The same model, kept in a folder, is a DMS store (see DMSConnection).

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.DMSXImport;
using Newtonsoft.Json;

namespace MelnoTec.DMS.PAC
{
	public sealed class PACFile : IDisposable
	{
		internal const string ManifestName = "store.json";
		internal const string SettingsName = "settings.json";
		internal const string ContentFolder = "files/";

		/// <summary>
		/// Contents changed since the last save; a folder store writes only these.
		/// </summary>
		private readonly HashSet<string> changed = new HashSet<string>();
		private string path;
		private int transactions;

		private PACFile()
		{
			Data.Folders.Add(new StoreFolder { Id = NameResource.PacRootFolderUuid, Name = string.Empty });
		}

		internal StoreManifest Data { get; private set; } = new StoreManifest();

		internal Dictionary<string, byte[]> Contents { get; } = new Dictionary<string, byte[]>();

		/// <summary>
		/// The text of settings.json, or null.
		/// </summary>
		internal string Settings { get; set; }

		public string Project
		{
			get { return Data.Project; }
			set { Data.Project = value; }
		}

		/// <summary>
		/// Writes the package after each change (outside a transaction) to the file it was last opened
		/// from or saved to. Off by default.
		/// </summary>
		public bool AutoSave { get; set; }

		/// <summary>
		/// A new package; with fromTemplate and an existing file at path, a copy of that package.
		/// </summary>
		public static PACFile NewPac(IProgressStatus progress, string path, bool fromTemplate)
		{
			return fromTemplate && File.Exists(path) ? Open(path) : new PACFile();
		}

		internal static PACFile Open(string path)
		{
			using (FileStream stream = File.OpenRead(path))
			{
				PACFile pac = Load(stream);
				pac.path = path;
				return pac;
			}
		}

		internal static PACFile Load(Stream stream)
		{
			PACFile pac = new PACFile();
			using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
			{
				foreach (ZipArchiveEntry entry in zip.Entries)
				{
					using (Stream content = entry.Open())
					{
						pac.Take(entry.FullName, ReadAll(content));
					}
				}
			}
			return pac;
		}

		/// <summary>
		/// A folder store: store.json, settings.json and files/ in dir; a missing folder is an empty store.
		/// </summary>
		internal static PACFile LoadFolder(string dir)
		{
			PACFile pac = new PACFile();
			foreach (string name in new[] { ManifestName, SettingsName }.Where(n => File.Exists(Path.Combine(dir, n))))
			{
				pac.Take(name, File.ReadAllBytes(Path.Combine(dir, name)));
			}
			string files = Path.Combine(dir, ContentFolder);
			foreach (string file in Directory.Exists(files) ? Directory.GetFiles(files) : new string[0])
			{
				pac.Take(ContentFolder + Path.GetFileName(file), File.ReadAllBytes(file));
			}
			return pac;
		}

		public void SaveTo(IProgressStatus progress, string path)
		{
			using (FileStream stream = File.Create(path))
			{
				Save(stream);
			}
			this.path = path;
			changed.Clear();
			progress?.SetStatus(1000, path);
		}

		internal void Save(Stream stream)
		{
			using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				foreach (KeyValuePair<string, byte[]> entry in Entries(true))
				{
					using (Stream content = zip.CreateEntry(entry.Key).Open())
					{
						content.Write(entry.Value, 0, entry.Value.Length);
					}
				}
			}
		}

		internal void SaveFolder(string dir)
		{
			Directory.CreateDirectory(Path.Combine(dir, ContentFolder));
			foreach (KeyValuePair<string, byte[]> entry in Entries(false))
			{
				File.WriteAllBytes(Path.Combine(dir, entry.Key), entry.Value);
			}
			changed.Clear();
		}

		public string CreateFile(IProgressStatus progress, string folderUuid, string name, Stream stream, PacFieldData[] fields)
		{
			StoreFile file = new StoreFile { Id = NewId(), FolderId = Folder(folderUuid).Id, Name = name, Fields = Copy(fields), Created = DateTime.Now };
			Data.Files.Add(file);
			SetContent(file.Id, stream);
			progress?.SetStatus(1000, name);
			return file.Id;
		}

		/// <summary>
		/// The group keeps the given id; an existing group is left as it is.
		/// </summary>
		public string CreateFieldGroup(string uuid, string name)
		{
			string id = uuid ?? NewId();
			if (!Data.Groups.Any(g => g.Id == id))
			{
				Data.Groups.Add(new StoreFieldGroup { Id = id, Name = name });
				Changed();
			}
			return id;
		}

		public string CreateField(string containerUuid, string name, string type, string config)
		{
			StoreField field = new StoreField { Id = NewId(), GroupId = containerUuid, Name = name, Type = type, Config = config };
			Data.Fields.Add(field);
			Changed();
			return field.Id;
		}

		public PacFolderInfo GetFolder(string uuid)
		{
			StoreFolder folder = Folder(uuid);
			return new PacFolderInfo
			{
				Id = folder.Id,
				Fields = folder.Fields.Select(f => new PacFolderField { FieldId = f.FieldId, Flags = (PacFieldFlags)f.Flags }).ToArray()
			};
		}

		public string CreateFolder(string parentUuid, string name, PacFolderField[] fields, PacStringKeyValue[] config)
		{
			StoreFolder folder = new StoreFolder { Id = NewId(), ParentId = Folder(parentUuid).Id, Name = name, Fields = FolderFields(fields) };
			Data.Folders.Add(folder);
			Changed();
			return folder.Id;
		}

		public IEnumerable<PacFSEntry> GetEntries(string folderUuid, PacFSEntryType type)
		{
			string id = Folder(folderUuid).Id;
			return Data.Files.Where(f => f.FolderId == id).Select(f => new PacFSEntry { Name = f.Name }).ToList();
		}

		/// <summary>
		/// An empty name keeps the folder's name.
		/// </summary>
		public void ModifyFolder(string uuid, string name, PacFolderField[] fields, PacStringKeyValue[] config)
		{
			StoreFolder folder = Folder(uuid);
			folder.Name = string.IsNullOrEmpty(name) ? folder.Name : name;
			folder.Fields = FolderFields(fields);
			Changed();
		}

		public void ModifyFile(string uuid, string name, PacFieldData[] fields, PacSubfileLink[] links)
		{
			StoreFile file = FileRecord(uuid);
			file.Name = string.IsNullOrEmpty(name) ? file.Name : name;
			file.Fields = Copy(fields);
			Changed();
		}

		public void CreateVersion(string uuid, string version, PacFieldData[] fields, PacSubfileLink[] links)
		{
			FileRecord(uuid).Versions.Add(new StoreVersion { Version = version, Fields = Copy(fields), Created = DateTime.Now });
			Changed();
		}

		public void ArchiveFile(string uuid, DateTime date)
		{
			FileRecord(uuid).Archived = date;
			Changed();
		}

		public void Dispose()
		{
			Contents.Clear();
		}

		internal StoreFolder FindFolder(string id)
		{
			return Data.Folders.FirstOrDefault(f => f.Id == id);
		}

		internal StoreFile FindFile(string id)
		{
			return Data.Files.FirstOrDefault(f => f.Id == id);
		}

		internal void SetContent(string id, Stream stream)
		{
			Contents[id] = ReadAll(stream);
			changed.Add(id);
			Changed();
		}

		internal void BeginTransaction()
		{
			transactions++;
		}

		internal void EndTransaction()
		{
			transactions--;
			Changed();
		}

		private void Changed()
		{
			if (AutoSave && transactions == 0 && path != null)
			{
				SaveTo(null, path);
			}
		}

		private StoreFolder Folder(string id)
		{
			return FindFolder(id) ?? throw new KeyNotFoundException("PAC: no folder " + id);
		}

		private StoreFile FileRecord(string id)
		{
			return FindFile(id) ?? throw new KeyNotFoundException("PAC: no file " + id);
		}

		private void Take(string name, byte[] bytes)
		{
			if (name == ManifestName)
			{
				Data = JsonConvert.DeserializeObject<StoreManifest>(Text(bytes));
				if (FindFolder(NameResource.PacRootFolderUuid) == null)
				{
					Data.Folders.Add(new StoreFolder { Id = NameResource.PacRootFolderUuid, Name = string.Empty });
				}
			}
			else if (name == SettingsName)
			{
				Settings = Text(bytes);
			}
			else if (name.StartsWith(ContentFolder, StringComparison.Ordinal))
			{
				Contents[name.Substring(ContentFolder.Length)] = bytes;
			}
		}

		/// <summary>
		/// The manifest, the settings (all only) and the contents (all, or the changed ones).
		/// </summary>
		private IEnumerable<KeyValuePair<string, byte[]>> Entries(bool all)
		{
			yield return new KeyValuePair<string, byte[]>(ManifestName, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Data, Formatting.Indented)));
			if (all && Settings != null)
			{
				yield return new KeyValuePair<string, byte[]>(SettingsName, Encoding.UTF8.GetBytes(Settings));
			}
			foreach (KeyValuePair<string, byte[]> content in Contents.Where(c => all || changed.Contains(c.Key)))
			{
				yield return new KeyValuePair<string, byte[]>(ContentFolder + content.Key, content.Value);
			}
		}

		private static string Text(byte[] bytes)
		{
			using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
			{
				return reader.ReadToEnd();
			}
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (MemoryStream memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}

		private static string NewId()
		{
			return Guid.NewGuid().ToString();
		}

		private static List<PacFieldData> Copy(IEnumerable<PacFieldData> fields)
		{
			return (fields ?? new PacFieldData[0]).Select(f => new PacFieldData { FieldId = f.FieldId, Data = f.Data }).ToList();
		}

		private static List<StoreFolderField> FolderFields(PacFolderField[] fields)
		{
			return (fields ?? new PacFolderField[0]).Select((f, i) => new StoreFolderField { FieldId = f.FieldId, Flags = (int)f.Flags, Position = i }).ToList();
		}
	}

	/// <summary>
	/// Holds back AutoSave until committed.
	/// </summary>
	public class PACTransaction
	{
		private PACFile pac;

		public PACTransaction(PACFile pac)
		{
			this.pac = pac;
			pac.BeginTransaction();
		}

		public void CommitTransaction()
		{
			pac?.EndTransaction();
			pac = null;
		}
	}
}
