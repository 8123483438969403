/*
 * Holds one DMS connection at a time, plus the ERP and BAF connections built from its plugin
 * settings, and caches server data read through it. Connect reuses the live connection when user,
 * URI, auth config, display name and plugin options all match; otherwise it disconnects and logs
 * in again. GetErpConnection and GetBafConnection call Connect first, so changed settings drop and
 * rebuild them. Folder paths are resolved level by level into entry ids, and each level's folder
 * list is cached in _folderContents under a backslash-joined key. Every cache is created on
 * connect and cleared by Disconnect, so the path and folder methods need a successful Connect
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.IO;
using System.Collections;

using MelnoTec.Common;
using MelnoTec.Common.Constants;
using MelnoTec.Common.Data;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using MelnoTec.ERP.Connection;
using MelnoTec.BAF.Connection;
using MelnoTec.BAF.Connection.ServerREST;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;


internal sealed class ConnectionManager : Singleton<ConnectionManager>
{
    private DMSConnection _dmsConnection;
    private ERPConnection _erpConnection;
    private BAFConnection _bafConnection;

    /// <summary>
    /// These hold the parameters of the last successful Connect, which the next call compares to
    /// decide whether the live connection can be reused.
    /// </summary>
    private string _dmsConnectionUserName;
    private string _dmsConnectionUri;
    private string _dmsConnectionConfig;
    private string _dmsConnectionDisplayedName;
    private IDictionary<string, string> _dmsConnectionPluginConfig;
    /// <summary>
    /// Folder cache keyed by a path built by PathInfoCache, such as \A\B; each holder stores that
    /// folder's entry id ("" for the server root) and its cached child lists.
    /// </summary>
    private Dictionary<string, EntriesHolder> _folderContents;
    /// <summary>
    /// FolderInfo by folder id, filled by GetFolder and SaveFolder.
    /// </summary>
    private Dictionary<string, FolderInfo> _folderInfo;
    private ERPRootProperties _erpRootProperties;
    /// <summary>
    /// The lazy caches below stay null until first read and are reset to null by Disconnect.
    /// </summary>
    private ImportDefinition[] _bafImports;
    private FileSystemEntry[] _dmsImportFolders;
    private Dictionary<string, string> _dmsImportFolderNames;
    private MetaField[] _dmsImportFoldersMetaFields;

    public ConnectionManager()
        : base()
    {

    }

    /// <summary>
    /// Returns true when a logged-in DMS connection for these settings exists afterwards. Plugin
    /// options come from PluginConfiguration/Entry items, each read as Key and Href. Entries with
    /// an empty key or value are skipped, and a later entry with the same key overwrites an earlier
    /// one, including the default set below.
    /// </summary>
    internal bool Connect(IConfig config, string username, string configEncrypted, bool allowPacFile)
    {
        string uri = config.GetStringSetting(ConfigAttribs.Href);
        string authconfig = config.GetStringSetting(ConfigAttribs.Config);
        string displayname = config.GetStringSetting(ConfigAttribs.DisplayName);
        Dictionary<string, string> pluginconfig = new Dictionary<string, string>()
        {
            // Keine Bewerberakte
            {"bewerberakte", "false"}
        };

        foreach (IConfig plugin in config.GetListSetting("PluginConfiguration", "Entry"))
        {
            string key = plugin.GetStringSetting("Key");
            string value = plugin.GetStringSetting(ConfigAttribs.Href);

            if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(value))
            {
                pluginconfig[key] = value;
            }
        }

        // String.Compare treats two nulls as equal, so unset settings still match. Any difference
        // tears everything down, including the ERP and BAF connections and all caches.
        if (_dmsConnection != null)
        {
            if (   String.Compare(username, _dmsConnectionUserName) == 0
                && String.Compare(uri, _dmsConnectionUri) == 0
                && String.Compare(authconfig, _dmsConnectionConfig) == 0
                && String.Compare(displayname, _dmsConnectionDisplayedName) == 0
                && SameOptions(pluginconfig, _dmsConnectionPluginConfig)
               )
            {
                return true;
            }

            Disconnect();
        }
        
        DMSConnection conn = DMSConnectionFactory.GetConnection(uri, authconfig, configEncrypted, pluginconfig, username, null);
        
        // A PAC-backed connection is refused unless allowPacFile is set. When it is allowed and no
        // file exists at the URI's local path, a new PAC is created from the File setting and
        // saved there before login.
        if (conn is PACConnection)
        {
            if (!allowPacFile)
            {
                Logging.WriteError("Für diese Verbindung wird eine gültige PAC-Datei benötigt. Geben Sie ERP/DMS/File/@Path korrekt an. Stellen sie sicher, dass die Pfade zum PAC-File Reschreibberechtigt sind.");
                conn.Dispose();
                return false;
            }

            Uri dmsconnuri = new Uri(conn.Uri);
            string localpath = dmsconnuri.LocalPath;
            if (!File.Exists(localpath))
            {
                using (PACFile pac = PACFile.NewPac(Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, config.GetStringSetting(ConfigAttribs.File), true))
                {
                    pac.SaveTo(Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, localpath);
                }
            }
        }

        try
        {
            // Login failure and login exceptions both return false before any field is assigned,
            // so a failed attempt leaves the manager disconnected; the new connection is disposed.
            if (!new LoginHelper(conn, new ConsoleLoginHandler(config, Program.IsServiceMode(), conn.Name))
                    .PerformLogin(false, !config.HasSetting(ConfigAttribs.File)).GetValueOrDefault())
            {
                Logging.WriteError("Verbindung zum DMS-Server '{0}' konnte nicht hergestellt werden. Benutzername und Passwort müssen angegeben werden.", uri);
                conn.Dispose();
                return false;
            }
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
            conn.Dispose();
            return false;
        }            

        // State is committed only after login succeeds. The plugin options are stored as a copy
        // for SameOptions, and fresh, empty folder caches start for the new connection.
        _dmsConnection = conn;
        _dmsConnectionUserName = username;
        _dmsConnectionUri = uri;
        _dmsConnectionConfig = authconfig;
        _dmsConnectionDisplayedName = displayname;
        if (pluginconfig != null)
        {
            _dmsConnectionPluginConfig = new Dictionary<string, string>(pluginconfig);
        }
        _folderContents = new Dictionary<string, EntriesHolder>();
        _folderInfo = new Dictionary<string, FolderInfo>();

        return true;
    }

    /// <summary>
    /// Returns the cached ERP connection when Connect kept the same DMS connection. Otherwise it
    /// builds one from the DMS plugin entries keyed exactly "erp" and "Rest-API" (first match,
    /// case-sensitive). A missing or empty entry returns null without caching anything, so the next
    /// call tries again.
    /// </summary>
    internal ERPConnection GetErpConnection(IConfig config, string username, string configEncrypted)
    {
        if (!Connect(config, username, configEncrypted, false))
        {
            return null;
        }

        if (_erpConnection != null)
        {
            return _erpConnection;
        }

        PluginConfiguration[] plugins = CurrentDmsConnection().PluginConfig;

        string erpid = (plugins?.FirstOrDefault(on => on.Key == "erp"))?.Value;

        if (String.IsNullOrEmpty(erpid))
        {
            return null;
        }

        string dmsid = CurrentDmsConnection().ConnectionUri;

        ERPConnection.InitializeAPI("EPRO1-Connector-V");

        string baseurl = (CurrentDmsConnection().PluginConfig?.FirstOrDefault(on => on.Key == "Rest-API"))?.Value;
        if (String.IsNullOrEmpty(baseurl))
        {
            return null;
        }

        // The erp value becomes the session id, the Rest-API value the token, the DMS connection
        // URI the connection URI, and the File setting the password.
        ConnectionInfo info = new ConnectionInfo();
        info.SetUserName(CurrentDmsConnection().UserName);
        info.SetPassword(config.GetStringSetting(ConfigAttribs.File));
        info.SetSessionId(erpid);
        info.SetAddCredentials(false);
        info.SetConnectionUri(dmsid);
        info.SetToken(baseurl);

        ERPConnection erpConnection = new MelnoTec.ERP.Connection.ServerREST.ERPServerRESTConnection(info);
        erpConnection.InitializeSession();
        _erpConnection = erpConnection;

        // A weak subscription lets a SystemConfigurationChanged notification mark the root
        // properties for reload; Disconnect removes it.
        WeakEventManager<ERPConnection, NotificationEventArgs>
            .AddHandler(_erpConnection, "OnNotificationReceive", OnERPNotificationReceived);

        // Forces the first ERPRootProperties read to load from this new connection.
        _erpRootPropertiesDirty = true;

        return _erpConnection;
    }

    /// <summary>
    /// Follows the same reuse and lookup rules as GetErpConnection, but builds a BAF connection
    /// from the DMS URI, the erp value and the Rest-API value. It blocks until the session is
    /// initialised, and a failure there is thrown from Wait as an AggregateException.
    /// </summary>
    internal BAFConnection GetBafConnection(IConfig config, string username, string configEncrypted)
    {
        if (!Connect(config, username, configEncrypted, false))
        {
            return null;
        }

        if (_bafConnection != null)
        {
            return _bafConnection;
        }

        PluginConfiguration[] plugins = CurrentDmsConnection().PluginConfig;

        string erpid = plugins?.FirstOrDefault(on => on.Key == "erp")?.Value;

        if (String.IsNullOrEmpty(erpid))
        {
            return null;
        }

        string dmsid = CurrentDmsConnection().ConnectionUri;

        string baseurl = (CurrentDmsConnection().PluginConfig?.FirstOrDefault(on => on.Key == "Rest-API"))?.Value;
        if (String.IsNullOrEmpty(baseurl))
        {
            return null;
        }

        _bafConnection = new BAFServerRESTConnection(dmsid, erpid, baseurl);
        _bafConnection.InitializeSession().Wait();

        return _bafConnection;
    }

    /// <summary>
    /// Resets every setting and cache, then disposes BAF and ERP before the DMS connection they
    /// were built from. Each connection is null-checked, so calling this with nothing connected
    /// only clears fields.
    /// </summary>
    internal void Disconnect()
    {
        _dmsConnectionUserName = null;
        _dmsConnectionUri = null;
        _dmsConnectionConfig = null;
        _dmsConnectionDisplayedName = null;
        _dmsConnectionPluginConfig = null;
        _dmsImportFolders = null;
        _dmsImportFoldersMetaFields = null;
        _dmsImportFolderNames = null;
        _folderContents = null;
        _folderInfo = null;
        _bafImports = null;

        if (_bafConnection != null)
        {
            _bafConnection.Dispose();
            _bafConnection = null;
        }
        if (_erpConnection != null)
        {
            WeakEventManager<ERPConnection, NotificationEventArgs>
                .RemoveHandler(_erpConnection, "OnNotificationReceive", OnERPNotificationReceived);

            _erpConnection.ConnectionDisconnected();
            _erpConnection.Dispose();
            _erpConnection = null;
            _erpRootProperties = null;
            _erpRootPropertiesDirty = true;
        }
        if (_dmsConnection != null)
        {
            _dmsConnection.Dispose();
            _dmsConnection = null;
        }
    }

    internal DMSConnection CurrentDmsConnection()
    {
        return _dmsConnection;
    }

    internal ERPConnection CurrentErpConnection()
    {
        return _erpConnection;
    }

    internal BAFConnection CurrentBafConnection()
    {
        return _bafConnection;
    }

    /// <summary>
    /// Both methods return an empty array rather than null when there is no ERP connection or its
    /// root properties lack the data.
    /// </summary>
    internal ERPViewAction[] GetViewActions()
    {
        return ERPRootProperties?.RootActions?.ToArray() ?? Array.Empty<ERPViewAction>();
    }

    internal TableWithImportConfig[] GetImportConfiguration()
    {
        return ERPRootProperties?.ImportConfiguration ?? Array.Empty<TableWithImportConfig>();
    }

    /// <summary>
    /// Reloads from the server only while dirty and while an ERP connection exists; otherwise it
    /// returns the last loaded value, which is null after Disconnect.
    /// </summary>
    private ERPRootProperties ERPRootProperties
    {
        get
        {
            if (_erpRootPropertiesDirty && _erpConnection != null)
            {
                _erpRootProperties = _erpConnection?.GetRootProperties();
                _erpRootPropertiesDirty = false;
            }

            return _erpRootProperties;
        }
    }

    /// <summary>
    /// Starts true and is set again by a new ERP connection, by Disconnect and by a
    /// SystemConfigurationChanged notification.
    /// </summary>
    private bool _erpRootPropertiesDirty = true;

    private void OnERPNotificationReceived(object sender, NotificationEventArgs e)
    {
        if (e != null)
        {
            // Comparing the nullable result with true treats a null notification list as no
            // change.
            if (e.Notifications?.Any(on => on.Type == NotificationType.SystemConfigurationChanged) == true)
            {
                _erpRootPropertiesDirty = true;
            }
        }
    }

    /// <summary>
    /// Loaded once and kept. On any failure, including a call with no BAF connection, the error is
    /// logged, null is returned and the next call retries.
    /// </summary>
    internal ImportDefinition[] GetImports()
    {
        if (_bafImports == null)
        {
            try
            {
                _bafImports = BAFConnection.CallSync(_bafConnection.GetImports);
            }
            catch (Exception ex)
            {
                Logging.WriteError("Fehler beim Einlesen der Archivierungsregeln auf dem Server.", ex);
            }
        }

        return _bafImports;
    }

    /// <summary>
    /// Lists the Archive-type entries under the server root (null parent), treating a null list as
    /// empty, and builds a name-to-id map for GetEntryIds. On an exception the error is logged and
    /// the folders stay null, so the next call retries.
    /// </summary>
    internal FileSystemEntry[] GetRootEntries()
    {
        if (_dmsImportFolders == null)
        {
            try
            {
                _dmsImportFolders = _dmsConnection.GetChildEntries(null, FileSystemEntryType.Archive).Entries ?? new FileSystemEntry[0];

                _dmsImportFolderNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (FileSystemEntry folder in _dmsImportFolders)
                {
                    // Indexer assignment, because the map ignores case: of names that differ only by
                    // case the last one is kept, and the map holds every other name.
                    _dmsImportFolderNames[folder.Name] = folder.Id;
                }
            }
            catch (Exception ex)
            {
                Logging.WriteError("Fehler beim Zugriff auf die Server-Ordnerstruktur", ex);
            }
        }

        return _dmsImportFolders;
    }

    /// <summary>
    /// Null until GetRootEntries has filled the map; lookups ignore case.
    /// </summary>
    internal IDictionary<string, string> GetEntryIds()
    {
        return _dmsImportFolderNames;
    }

    /// <summary>
    /// Needs GetRootEntries to return a list. Its ids are sent in one GetFieldData call, and the
    /// result is cached until Disconnect.
    /// </summary>
    internal MetaField[] GetMetaFields()
    {
        if (_dmsImportFoldersMetaFields == null)
        {
            _dmsImportFoldersMetaFields = _dmsConnection.GetFieldData(GetRootEntries().Select(on => on.Id).ToArray());
        }

        return _dmsImportFoldersMetaFields;
    }

    /// <summary>
    /// Equal when both are null, or when both have the same count and every left key exists in
    /// right with a value String.Compare finds equal (case-sensitive). Key lookup uses right's
    /// comparer. For example, {a=1,b=2} against {a=1} fails on count, and against {a=1,b=3} it
    /// fails on the value of b.
    /// </summary>
    internal static bool SameOptions(Dictionary<string, string> left, IDictionary<string, string> right)
    {
        if (left == null)
        {
            return right == null;
        }

        if (right == null)
        {
            return false;
        }

        if (left.Count != right.Count)
        {
            return false;
        }

        foreach (var kvp in left)
        {
            if (!right.ContainsKey(kvp.Key))
            {
                return false;
            }

            if (String.Compare(kvp.Value, right[kvp.Key]) != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the entry id of the folder at path. It walks from the deepest cached ancestor and
    /// looks up, or with autoCreate creates, each remaining level. Returns null when a level is
    /// missing or cannot be created, and throws when a folder list is denied or unreadable.
    /// </summary>
    internal string ResolvePath(bool autoCreate, string path, bool reportMissing)
    {
        var pathinfos = new List<string>();

        // Splits the path from its end: for A/B/C the names are C, B, A, then GetDirectoryName
        // yields an empty string and the loop stops. Empty names, such as from a trailing or root
        // separator, are skipped.
        while (!String.IsNullOrEmpty(path))
        {
            try
            {
                var name = Path.GetFileName(path);

                if (!String.IsNullOrEmpty(name))
                {
                    pathinfos.Add(name);
                }

                path = Path.GetDirectoryName(path);
            }
            catch (Exception ex)
            {
                Logging.WriteError("Fehler beim Zugriff auf Verzeichnis " + path + ", es können keine Unterelemente aufgelistet werden.", ex);
                return null;
            }
        }

        // After reversing, A/B/C gives [A, B, C] and the key \A\B\C; an empty path gives the key \
        // used for the root.
        pathinfos.Reverse();

        string cachekey = PathInfoCache(pathinfos.ToArray());
        // A cached listing that was denied or has a null entry list is thrown as an error instead
        // of being returned.
        if (_folderContents.ContainsKey(cachekey))
        {
            EntriesHolder cacheentry = _folderContents[cachekey];
            
            if (cacheentry.GetEntries().PermissionDenied || cacheentry.GetEntries().Entries == null)
            {
                // Failure was cached...
                throw new Exception(String.Format("Auf den Ordner '{0}' kann nicht zugegriffen werden.", cachekey));
            }
            else
            {
                return cacheentry.GetPath();
            }
        }

        string parentid = null;

        // Cache hit?
        string toggleresult = ""; // Sever root
        int lastentry = 0;
        // Searches proper prefixes, longest first. With \A cached as id 7, i=2 misses \A\B and i=1
        // hits \A, so lookup resumes at level 1 under parent 7. With no hit it starts at the root
        // id "" from level 0.
        for (int i = pathinfos.Count - 1; i >= 1; --i)
        {
            cachekey = PathInfoCache(pathinfos.Take(i).ToArray());
            if (_folderContents.ContainsKey(cachekey))
            {
                toggleresult = _folderContents[cachekey].GetPath();
                lastentry = i;
                break;
            }
        }

        // Still no cache, so cache root
        if (!_folderContents.ContainsKey(PathInfoCache(new string[0])))
        {
            EntriesHolder rootentry = new EntriesHolder();
            rootentry.SetPath("");
            _folderContents.Add(PathInfoCache(new string[0]), rootentry);
            RefreshFolder("", true, false);
        }

        parentid = PathInfoCache(pathinfos.Take(lastentry).ToArray());

        // Uncached entries
        for (int i = lastentry; i < pathinfos.Count; ++i)
        {
            // Each level's key is built by PathInfoCache ("\" on every platform), so the cache
            // lookups above find it.
            parentid = PathInfoCache(pathinfos.Take(i + 1).ToArray());
            parentid = parentid.TrimTrailingSeparators();

            // Each step's returned id is the parent for the next name, and the first null ends
            // resolution.
            toggleresult = EntryLookup(toggleresult, pathinfos[i], autoCreate, parentid, reportMissing);
            if (toggleresult == null)
            {
                return null;
            }
        }

        return toggleresult;
    }

    /// <summary>
    /// Joins names after a leading backslash on every platform: [A, B] gives \A\B, and an empty or
    /// null array gives \.
    /// </summary>
    private string PathInfoCache(string[] subpath)
    {
        return @"\" + (subpath != null ? String.Join(@"\", subpath) : String.Empty);
    }

    /// <summary>
    /// Finds toggleelement among the folder children of parentid by lower-cased name, with the
    /// first match winning. A hit is cached under toggleelemid with its folder list loaded. A miss
    /// creates the folder when autocreate is set and the parent's credentials allow it; otherwise
    /// it logs (if reportMissing) and returns null.
    /// </summary>
    private string EntryLookup(string parentid, string toggleelement, bool autocreate, string toggleelemid, bool reportMissing)
    {
        EntriesResult rootitems = GetEntries(parentid);
        if (rootitems.PermissionDenied || rootitems.Entries == null)
        {
            throw new Exception(String.Format("Auf den Ordner '{0}' kann nicht zugegriffen werden.", toggleelemid));
        }
        if (rootitems.Entries.Any(on => on.Name.ToLower() == toggleelement.ToLower()))
        {
            string resultid = rootitems.Entries.First(on => on.Name.ToLower() == toggleelement.ToLower()).Id;

            EntriesHolder entry = new EntriesHolder();
            entry.SetPath(resultid);
            _folderContents.Add(toggleelemid, entry);
            RefreshFolder(resultid, true, false);

            return resultid;
        }

        if (autocreate)
        {
            if (CanCreate(Credential.FolderCreate, rootitems.Credentials))
            {
                return CreateFolder(parentid, toggleelement, toggleelemid);
            }
            else
            {
                Logging.WriteError("Zugriffsrechte verhindern Zugriff auf Ordner {0}.", toggleelemid);
                return null;
            }
        }
        else
        {
            if (reportMissing)
            {
                Logging.WriteError("Der DMS-Server enthält keinen Ordner namens '{0}'.", toggleelemid);
            }

            return null;
        }
    }

    /// <summary>
    /// Rejects the name when a File-type child of the parent already has it, ignoring case. After
    /// creating, it caches the new folder under folderPath and reloads the parent's cached folder
    /// list so later lookups see it. Any exception is logged and yields null.
    /// </summary>
    private string CreateFolder(string parentId, string folderName, string folderPath)
    {
        try
        {
            if (_dmsConnection.GetChildEntries(parentId, FileSystemEntryType.File).Entries.Any(on => on.Name.ToLower() == folderName.ToLower()))
            {
                Logging.WriteError("Anlegen von Verzeichnis {0} ist gescheitert, Verzeichnis existiert bereits.", folderPath);
                return null;
            }
            string resultid = _dmsConnection.CreateFolder(
                parentId,
                new FolderInfo()
                {
                    Name = folderName,
                    Configuration = new Dictionary<string, string>()
                },
                FileSystemEditOptions.None);

            Logging.WriteInfo("Verzeichnis {0} auf dem Server angelegt.", folderPath);

            EntriesHolder entry = new EntriesHolder();
            entry.SetPath(resultid);
            _folderContents.Add(folderPath, entry);
            RefreshFolder(resultid, true, false);
            RefreshFolder(parentId, true, false);

            return resultid;
        }
        catch (Exception ex)
        {
            Logging.WriteError("Fehler beim Anlegen des Ordners '" + folderPath + "' auf dem Server", ex);
            return null;
        }
    }

    /// <summary>
    /// Bit test: true when any credential shares a bit with folderCreate; null credentials give
    /// false.
    /// </summary>
    private bool CanCreate(Credential folderCreate, Credential[] credentials)
    {
        return credentials != null && credentials.Any(on => (on & folderCreate) != 0);
    }

    /// <summary>
    /// Reloads the child lists of the first cached holder whose id is entryId: folders when
    /// requested, and files only when documents is set. An id not in the cache does nothing.
    /// </summary>
    internal void RefreshFolder(string entryId, bool folders, bool documents)
    {
        foreach (var cacheentry in _folderContents)
        {
            if (cacheentry.Value.GetPath() == entryId)
            {
                if (folders)
                {
                    cacheentry.Value.SetEntries(_dmsConnection.GetChildEntries(entryId, FileSystemEntryType.Folder));
                }

                if (!documents)
                {
                    break;
                }

                cacheentry.Value.SetSecondaryEntries(_dmsConnection.GetChildEntries(entryId, FileSystemEntryType.File));
                break;
            }
        }
    }

    /// <summary>
    /// Scans the cached values for the id. A hit returns its cached folder list; a miss asks the
    /// server each time without caching.
    /// </summary>
    internal EntriesResult GetEntries(string entryId)
    {
        foreach (var cacheentry in _folderContents)
        {
            if (cacheentry.Value.GetPath() == entryId)
            {
                return cacheentry.Value.GetEntries();
            }
        }

        return _dmsConnection.GetChildEntries(entryId, FileSystemEntryType.Folder);
    }

    /// <summary>
    /// Works like GetEntries for file children, loading them into the cached holder on first use.
    /// </summary>
    internal EntriesResult GetFolderEntries(string entryId)
    {
        foreach (var cacheentry in _folderContents)
        {
            if (cacheentry.Value.GetPath() == entryId)
            {
                if (cacheentry.Value.GetSecondaryEntries() == null)
                {
                    cacheentry.Value.SetSecondaryEntries(_dmsConnection.GetChildEntries(entryId, FileSystemEntryType.File));
                }

                return cacheentry.Value.GetSecondaryEntries();
            }
        }

        return _dmsConnection.GetChildEntries(entryId, FileSystemEntryType.File);
    }

    /// <summary>
    /// Fetched from the server once per id, then served from the cache until Disconnect.
    /// </summary>
    internal FolderInfo GetFolder(string folderId)
    {
        FolderInfo folderinfo;
        if (!_folderInfo.TryGetValue(folderId, out folderinfo))
        {
            folderinfo = _dmsConnection.GetFolder(folderId);
            _folderInfo.Add(folderId, folderinfo);
        }

        return folderinfo;
    }

    /// <summary>
    /// Updates the cache first, then writes the folder to the server while holding a lock on its
    /// id, which is released when the using block ends.
    /// </summary>
    internal void SaveFolder(FolderInfo folderInfo)
    {
        if (_folderInfo.ContainsKey(folderInfo.Id))
        {
            _folderInfo[folderInfo.Id] = folderInfo;
        }
        else
        {
            _folderInfo.Add(folderInfo.Id, folderInfo);
        }

        using (_dmsConnection.AcquireLock(new string[] { folderInfo.Id }, false, false))
        {
            _dmsConnection.ModifyFolder(folderInfo, FileSystemEditOptions.None);
        }
    }

    /// <summary>
    /// Uses the MachineName setting, or Program.GetConfigHash() when that setting is missing or
    /// empty.
    /// </summary>
    public static string ResolveUser(IConfig config)
    {
        string machinename = config.GetStringSetting(ConfigAttribs.MachineName, String.Empty);

        return string.IsNullOrEmpty(machinename) ? Program.GetConfigHash() : machinename;
    }

    /// <summary>
    /// Throws unless the config has a Cloud section with an Href setting, and returns that section.
    /// </summary>
    public static IConfig GetConnectionSection(IConfig config)
    {
        if (!config.HasSection("Cloud"))
        {
            throw new Exception("Kein Abschnitt 'Cloud' im Servicedatensatz verfügbar.");
        }

        IConfig cloudconfig = config.GetSection("Cloud");

        if (!cloudconfig.HasSetting(ConfigAttribs.Href))
        {
            throw new Exception("Einstellung 'File' im Cloud-Abschnitt des Servicedatensatzes nicht verfügbar.");
        }

        return cloudconfig;
    }
}
