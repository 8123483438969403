/*
 * Imports one local file into a folder of a DMS, reached through the shared ConnectionManager
 * singleton, and can then version or archive it. ImportFile drives the whole run. It resolves the
 * target file name and folder path from settings and expression variables, maps metadata names to
 * field ids, resolves the folder, and asks SearchConflict how to treat an entry with the same
 * name. PrepareFile then merges the field data and extends the folder's field list. After that,
 * either UploadAndSetMetadata creates a new file or UpdateFileContent overwrites the matched one,
 * and ArchivAndAmendMetadata and ReplaceFileContent may follow. The instance fields carry state
 * between these steps: SearchConflict must fill credentials before any HasRight check, and one
 * EntryLock passes through the steps until ImportFile disposes it.
 */
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.REST;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.ERP.Util;

internal sealed class FileImporter
{
	/// <summary>
	/// Set by LoadSettings. ImportFile reads it without a null check, so LoadSettings must have
	/// returned true first.
	/// </summary>
	private ImportSettings2 settings;
	/// <summary>
	/// Holds the folder rights from the last SearchConflict call. It stays null before that call,
	/// which makes every HasRight call return false.
	/// </summary>
	private Credential[] credentials = null;

	/// <summary>
	/// The name the file gets in the DMS. It comes from the folder path setting or the local file
	/// name, after expression processing, and may be replaced by a generated unique name.
	/// </summary>
	private string searchIndexCondition;
	/// <summary>
	/// The DMS folder path built in ImportFile. It is used for path resolution and in log messages.
	/// </summary>
	private string path;

	public FileImporter()
	{

	}

	private string GetSearchIndexCondition()
	{
		return this.searchIndexCondition;
	}

	private void SetSearchIndexCondition(string newSearchIndexCondition)
	{
		this.searchIndexCondition = newSearchIndexCondition;
	}

	/// <summary>
	/// Used only to name the target in log messages: the path and file name are joined and trailing
	/// separators removed.
	/// </summary>
	private string GetDestinationFolder()
	{
		return HelperExtensions.TrimTrailingSeparators(UtilityFunctions.PathJoin(GetPath(), GetSearchIndexCondition()));
	}

	private string GetPath()
	{
		return this.path;
	}

	private void SetPath(string newPath)
	{
		this.path = newPath;
	}


	/// <summary>
	/// True when any stored credential shares at least one bit with the requested flag. Null
	/// credentials give false rather than an exception.
	/// </summary>
	private bool HasRight(Credential newCredentials)
	{
		return credentials?.Any((Credential c) => (c & newCredentials) != 0) == true;
	}


	/// <summary>
	/// Returns false when ImportSettings2.Create yields null. The result is stored in either case.
	/// </summary>
	public bool LoadSettings(IConfig config, EvaluationVars variables)
	{
		this.settings = ImportSettings2.Create(config, variables);

		if (this.settings == null)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns true on success and false after logging a failure. FileLockedException, and
	/// exceptions from building the metadata dictionary, reach the caller. The steps run in this
	/// order because each needs the previous result: name and path, field ids, folder id, folder,
	/// conflict decision, then upload or update, then optional versioning and archiving.
	/// </summary>
	public bool ImportFile(string filePath, EvaluationVars variables, IEnumerable<NameValuePair> metadata, IFileLock idocFileLock)
	{
		// A non-empty folder path setting wins over the local file name. Either one may hold
		// expressions, which are resolved next.
		SetSearchIndexCondition(!string.IsNullOrEmpty(this.settings.GetFolderPath()) ? this.settings.GetFolderPath() : Path.GetFileName(filePath));
		try
		{
			SetSearchIndexCondition(ExpressionProcessing.Process(GetSearchIndexCondition(), variables));
		}
		catch (ExpressionException e)
		{
			Logging.WriteError(ResourceText.GetString(1071981478), e);
			return false;
		}
		SetPath(this.settings.GetConnectionHost());
		try
		{
			SetPath(ExpressionProcessing.Process(GetPath(), variables));


			// When enabled, each string of the variable array is appended as a further path
			// segment. For example, host "A" with the array {"B","C"} gives A\B\C on Windows.
			if (this.settings.GetIsEnabled())
			{

				string[] archiveExpression = variables[ResourceText.GetString(1071981521)] as string[];
				if (archiveExpression != null)
				{
					foreach (string expression in archiveExpression)
					{
						SetPath(Path.Combine(GetPath(), expression));
					}
				}
			}
		}
		catch (ExpressionException e)
		{
			Logging.WriteError(ResourceText.GetString(1071981566), e);
			return false;
		}

		// A null metadata sequence gives an empty dictionary. A duplicate name makes
		// Dictionary.Add throw ArgumentException, which is not caught here.
		Dictionary<string, string> fieldsData = null;
		if (metadata != null)
		{
			fieldsData = new Dictionary<string, string>();
			foreach (var meta in metadata)
			{
				fieldsData.Add(meta.GetName(), meta.GetValue());
			}
		}
		else
		{
			fieldsData = new Dictionary<string, string>();
		}

		//resolve the values of fieldsData
		try
		{
			ImportHelpers.ResolveDictionaryValues(fieldsData, variables);
		}
		catch (Exception e)
		{
			Logging.WriteError(ResourceText.GetString(1071981119), e);
			return false;
		}
		


		//use created fieldsData for import
		FieldData[] fields = GetFieldsData(fieldsData);
		// GetFieldsData has already logged the unknown metadata name.
		if (fields == null)
		{
			return false;
		}

		string folderId;
		try
		{
			// An empty folder id ends the import with false, and nothing is logged here.
			folderId = Singleton<ConnectionManager, ConnectionManager>.Instance.ResolvePath(settings.GetUseSsl(), GetPath(), true);

			if (string.IsNullOrEmpty(folderId))
			{
				return false;
			}
		}
		catch (Exception e)
		{
			Logging.WriteError(ResourceText.GetString(1071981119), e);
			return false;
		}

		FolderInfo folder = null;
		try
		{
			folder = Singleton<ConnectionManager, ConnectionManager>.Instance.GetFolder(folderId);
		}
		catch (Exception e)
		{
			Logging.WriteError(ResourceText.GetString(1071981163) + GetPath() + ResourceText.GetString(1071981212), e);
			return false;
		}

		// Either the overwrite setting or the folder's own version flag makes the matched or newly
		// uploaded file get a new metadata version below.
		bool replaceMetaData = settings.GetAllowOverwrite() | folder.CreateVersionCreate;

		FieldData[] fieldData = null;
		EntryLock lockedEntry = null;
		FileDataInfo dmsFile = null;
		try
		{
			// False stops the import. True continues, with searchConflictResult holding either the
			// id of a same-named entry to reuse, or null for a fresh upload under newFileName.
			bool? conflictCheck = SearchConflict(folderId, GetSearchIndexCondition(), settings.GetMode(), out string searchConflictResult, out string newFileName);
			if (conflictCheck == false)
			{
				return false;
			}

			if (conflictCheck == true)
			{
				// Takes the generated unique name when there is one, otherwise the unchanged name.
				SetSearchIndexCondition(newFileName);


				if (!PrepareFile(folder, fields, GetSearchIndexCondition(), searchConflictResult, replaceMetaData, out fieldData, out dmsFile, out lockedEntry))
				{
					return false;
				}

				// With no entry to reuse, the upload fills searchConflictResult with the new file
				// id, so the versioning step below sees it.
				if (searchConflictResult == null)
				{
					if (!UploadAndSetMetadata(folderId, GetSearchIndexCondition(), filePath, fieldData, idocFileLock, out searchConflictResult, out dmsFile, out lockedEntry))
					{
						return false;
					}
				}
				else if (!UpdateFileContent(dmsFile, filePath, fieldData, idocFileLock))
				{
					return false;
				}
			}


			// This is non-empty for both an updated and a newly uploaded file.
			if (!string.IsNullOrEmpty(searchConflictResult))
			{
				if (replaceMetaData)
				{
					// An empty filter setting yields CKVersion.Zero, which ArchivAndAmendMetadata
					// treats as "increment the highest existing version".
					CKVersion version = string.IsNullOrEmpty(settings.GetFilter())
											? CKVersion.Zero
											: ImportHelpers.ParseVersion(settings.GetFilter(), variables);

					if (!ArchivAndAmendMetadata(dmsFile, version, fieldData, ref lockedEntry))
					{
						return false;
					}

					// Archiving runs only after the new version was created, and it reuses the
					// same lock.
					if (settings.GetRequireDatabase() &&
						!ReplaceFileContent(dmsFile.Id, settings.GetCacheOptions(), variables, ref lockedEntry))

					{
						return false;
					}
				}
			}
		}

		catch (FileLockedException)
		{
			// Re-thrown so the caller can react to a locked local file instead of getting a plain
			// false.
			throw;
		}
		catch (Exception e)
		{
			Logging.WriteException(e);
			return false;
		}
		finally
		{
			// Releases whichever lock a step acquired, on success, failure or exception. The out
			// and ref parameters of the helpers make their locks land in this variable.
			if (lockedEntry != null)
			{
				lockedEntry.Dispose();
				lockedEntry = null;
			}
		}
		return true;
	}

	/// <summary>
	/// Builds the final field data and makes sure the folder defines every field used. The folderId
	/// parameter receives the id of the existing entry, not of the folder. Null means a new file,
	/// whose defaults come from the folder; otherwise that entry is locked and its current field
	/// data is used. Returns false when the defaults fail, or when createVersionByMetadata is set
	/// and a required field is empty.
	/// </summary>
	private bool PrepareFile(FolderInfo folder,
							 FieldData[] fields,
							 string newFileName,
							 string folderId,
							 bool createVersionByMetadata,
							 out FieldData[] fieldData,
							 out FileDataInfo dmsFile,
							 out EntryLock lockedEntry)
	{
		FolderInfo dmsFolder = folder;
		fieldData = null;
		dmsFile = null;
		lockedEntry = null;

		FieldData[] data = null;
		if (folderId == null)
		{
			try
			{
				data = DMSConnection.GetDefaultMetadata(dmsFolder, newFileName, null);
			}
			catch (Exception e)
			{
				Logging.WriteError(ResourceText.GetString(1071981238), e);
				return false;
			}
		}
		else
		{
			lockedEntry = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().AcquireLock(new string[1]
		   {
				folderId
		   }, doSetDefaultMetadata: false);
			dmsFile = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().GetFile(folderId);
			data = dmsFile.FieldData;
		}
		// The merge keeps every supplied value and adds only the fields it lacks. For example,
		// supplied {A} and existing {A,B} give {A,B}, with A taken from the supplied data.
		if (data != null && data.Length != 0)
		{
			List<FieldData> list = new List<FieldData>(fields);
			FieldData[] array = data;
			for (int num = 0; num < array.Length; num++)
			{
				FieldData d = array[num];
				if (!list.Any((FieldData f) => f.FieldId == d.FieldId))
				{
					list.Add(d);
				}
			}

			fields = list.ToArray();
		}
		// Field ids that are used but not defined on the folder are appended as search index
		// fields, and the folder is saved once. Their positions continue the list: 3 existing
		// fields and two new ids give positions 3 and 4. The change is made on the caller's
		// FolderInfo object as well.
		IEnumerable<string> enumerable = from fd in fields
										 where !dmsFolder.Fields.Any((FolderField f) => f.FieldId == fd.FieldId)
										 select fd.FieldId;
		if (Enumerable.Count(enumerable) > 0)
		{
			List<FolderField> list2 = new List<FolderField>();
			if (dmsFolder.Fields.Length != 0)
			{
				list2.AddRange(dmsFolder.Fields);
			}

			foreach (string item in enumerable)
			{
				list2.Add(new FolderField
				{
					FieldId = item,
					Flags = FieldFlags.IsSearchIndex,
					Position = list2.Count
				});
			}

			dmsFolder.Fields = list2.ToArray();
			Singleton<ConnectionManager, ConnectionManager>.Instance.SaveFolder(dmsFolder);
		}

		fieldData = Enumerable.ToArray(fields);

		// Every folder field that is not a search index needs a non-empty value. The first missing
		// one stops preparation and is logged by name when the name lookup finds it.
		if (createVersionByMetadata)
		{
			foreach (FolderField sf in from f in dmsFolder.Fields
									   where
									   !f.Flags.HasFlag(FieldFlags.IsSearchIndex)
									   select f)
			{
				FieldData metadata = Enumerable
					.FirstOrDefault(fields.Where(f => f.FieldId == sf.FieldId));
				if (metadata == null ||
					string.IsNullOrEmpty(metadata.Data))
				{
					string fieldName = GetFieldName(sf.FieldId);
					if (!string.IsNullOrEmpty(fieldName))
					{
						Logging.WriteError(ResourceText.GetString(1071979790), fieldName, GetPath());
					}
					else
					{
						Logging.WriteError(ResourceText.GetString(1071979864), GetPath());
					}
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// A reverse lookup in the name-to-id map. With no match, the default pair gives a null name.
	/// </summary>
	private string GetFieldName(string fieldId)
	{
		return Singleton<ConnectionManager, ConnectionManager>.Instance.GetEntryIds().FirstOrDefault((KeyValuePair<string, string> x) => x.Value == fieldId).Key;
	}

	/// <summary>
	/// Maps metadata names to DMS field ids and keeps their values. The first unknown name is
	/// logged, and the whole result is then null.
	/// </summary>
	private FieldData[] GetFieldsData(Dictionary<string, string> idxValuesByCode)
	{
		List<FieldData> list = new List<FieldData>(idxValuesByCode.Count);
		foreach (KeyValuePair<string, string> item in idxValuesByCode)
		{
			if (!Singleton<ConnectionManager, ConnectionManager>.Instance.GetEntryIds().ContainsKey(item.Key))
			{
				Logging.WriteError(ResourceText.GetString(1071979962), item.Key);
				return null;
			}

			string fieldId = Singleton<ConnectionManager, ConnectionManager>.Instance.GetEntryIds()[item.Key];
			list.Add(new FieldData
			{
				Data = item.Value,
				FieldId = fieldId
			});
		}

		return list.ToArray();
	}

	/// <summary>
	/// Reads the folder entries, stores their credentials for later HasRight checks, and requires
	/// the version right. A case-insensitive name match is handled by the mode: reuse the entry id,
	/// generate a unique name from all entry names, or fail. A mode that matches none of these
	/// leaves the result null and the name unchanged, so UploadAndSetMetadata later rejects the
	/// duplicate name.
	/// </summary>
	private bool? SearchConflict(string folderId, string fileName, string searchConflictOption, out string searchConflictResult, out string newFileName)
	{
		searchConflictResult = null;
		newFileName = fileName;
		try
		{
			EntriesResult entriesResult = Singleton<ConnectionManager, ConnectionManager>.Instance.GetFolderEntries(folderId);
			credentials = entriesResult.Credentials;
			if (credentials == null)
			{
				Logging.WriteError(ResourceText.GetString(1071979560), GetPath());
				return false;
			}

			if (!HasRight(Credential.CanVersion))
			{
				Logging.WriteError(ResourceText.GetString(1071979652), GetPath());
				return false;
			}

			// ToLower uses the current culture, and First takes the first of several matches.
			if (Enumerable.Any(entriesResult.Entries, (FileSystemEntry entry) => entry.Name.ToLower() == fileName.ToLower()))
			{
				FileSystemEntry entr = Enumerable.First(entriesResult.Entries, (FileSystemEntry entry) => entry.Name.ToLower() == fileName.ToLower());
				if (searchConflictOption == ResourceText.GetString(1071979735))
				{
					searchConflictResult = entr.Id;
				}
				else if (searchConflictOption == ResourceText.GetString(1071979752))
				{
					newFileName = ImportHelpers.GenerateUniqueFileName(fileName, Enumerable.Select(entriesResult.Entries, f => f.Name));
				}
				else if (searchConflictOption == ResourceText.GetString(1071979773))
				{
					Logging.WriteError(ResourceText.GetString(1071979761), fileName, GetPath());
					return false;
				}
			}
		}
		catch (ServerRESTException e)
		{
			Logging.WriteError(ResourceText.GetString(1071981163) + GetPath() + ResourceText.GetString(1071981212), e);
			// The server's sub-message is logged in place of the generic message when it is
			// present.
			if (e.SubMessage != null)
			{
				Logging.WriteError(e.SubMessage);
			}
			else
			{
				Logging.WriteError(e.Message);
			}

			return false;
		}
		catch (Exception ex2)
		{
			Logging.WriteError(ResourceText.GetString(1071981163) + GetPath() + ResourceText.GetString(1071981212), ex2);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Requires the amend right. With CKVersion.Zero, the version becomes the file's highest
	/// version plus the configured default increment. If AddVersion returns true, that is turned
	/// into an exception and ends in a logged false. Every field is stamped with the file id and
	/// version before CreateVersion.
	/// </summary>
	private bool ArchivAndAmendMetadata(FileDataInfo dmsFile, CKVersion version, FieldData[] fields, ref EntryLock lockedEntry)
	{
		if (!HasRight(Credential.CanAmend))
		{
			Logging.WriteError(tr._(ResourceText.GetString(1071980255), GetDestinationFolder()));
			Logging.WriteError(tr._(ResourceText.GetString(1071978758), GetPath()));
			return false;
		}
		try
		{
			if (version == CKVersion.Zero)
			{
				version = new CKVersion(dmsFile.MaxVersion);
				CKVersion increment = new CKVersion(Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration.DefaultVersionIncrement);
				if (CkVersionExtensions.AddVersion(version, increment, Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration.DisplayedVersionFields))
				{
					throw new Exception(tr._(ResourceText.GetString(1071978863)));
				}
			}
			FieldData[] array = fields;
			foreach (FieldData fieldData in array)
			{
				fieldData.FileId = dmsFile.Id;
				fieldData.Version = version.ToString();
			}
			VersionInfo version2 = new VersionInfo
			{
				Id = dmsFile.Id,
				Version = version.ToString(),
				FieldData = fields
			};
			// Takes a lock here only when no earlier step did. The ref parameter hands the lock
			// back so that ImportFile disposes it.
			if (lockedEntry == null)
			{
				lockedEntry = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().AcquireLock(new string[1]
			   {
				dmsFile.Id
			   }, doSetDefaultMetadata: false);
			}

			Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().CreateVersion(version2, addOcrFinished: false, FileSystemEditOptions.None);
			Logging.WriteInfo(ResourceText.GetString(1071978909), GetDestinationFolder(), version.ToString(1, Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration.DisplayedVersionFields));
		}
		catch (Exception ex)
		{
			Logging.WriteError(ResourceText.GetString(1071980185) + GetDestinationFolder() + ResourceText.GetString(1071978946), ex);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Archives the file at a date resolved from the rule and the variables. A null rule or a
	/// missing replace right fails before any lock is taken.
	/// </summary>
	private bool ReplaceFileContent(string fileId, RelativeDateRule value, EvaluationVars variables, ref EntryLock lockedEntry)
	{
		if (value == null)
		{
			Logging.WriteError(ResourceText.GetString(1071980417), GetDestinationFolder());
			Logging.WriteError(ResourceText.GetString(1071980491));
			return false;
		}
		if (!HasRight(Credential.CanReplace))
		{
			Logging.WriteError(ResourceText.GetString(1071980417), GetDestinationFolder());
			Logging.WriteError(ResourceText.GetString(1071980533), GetPath());
			return false;
		}
		try
		{
			if (lockedEntry == null)
			{
				lockedEntry = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().AcquireLock(new string[1]
				{
				fileId
			},
doSetDefaultMetadata: false);
			}
			DateTime archivDate = value.ResolveDate(variables);
			Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().ArchiveFile(fileId, archivDate, isVisibleInNav: false, FileSystemEditOptions.None);
			// The invariant culture keeps the logged date format independent of machine settings.
			Logging.WriteInfo(ResourceText.GetString(1071980125), GetDestinationFolder(), archivDate.ToString(ResourceText.GetString(1071980168), System.Globalization.CultureInfo.InvariantCulture));
		}
		catch (Exception ex)
		{
			Logging.WriteError(ResourceText.GetString(1071980185) + GetDestinationFolder() + ResourceText.GetString(1071980199), ex);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Replaces the content of the matched entry, then rewrites its metadata with each field given
	/// the file id and a null version. A file whose Archived value is set is refused. A
	/// FileLockedException from opening the local file propagates to the caller.
	/// </summary>
	private bool UpdateFileContent(FileDataInfo dmsFile, string filePath, FieldData[] fieldData, IFileLock idocFileLock)
	{
		try
		{
			if (dmsFile.Archived.HasValue)
			{
				Logging.WriteError(ResourceText.GetString(1071979003), GetDestinationFolder());
				return false;
			}

			// The stream from the file lock is disposed right after the upload, before the
			// metadata is changed.
			using (Stream fileStream = idocFileLock.OpenFile(filePath))
			{
				Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().UpdateFile(
					Singleton<ConsoleProgressStatus, ConsoleProgressStatus>.Instance,
					dmsFile.Id,
					fileStream,
					FileSystemEditOptions.None);
			}

			foreach (FieldData data in fieldData)
			{
				data.FileId = dmsFile.Id;
				data.Version = null;
			}
			dmsFile.FieldData = fieldData;
			Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().ModifyFile(dmsFile, FileSystemEditOptions.None);
			Logging.WriteInfo(ResourceText.GetString(1071978586), GetDestinationFolder());
			return true;
		}
		catch (FileLockedException)
		{
			throw;
		}
		catch (Exception ex)
		{
			Logging.WriteError(ResourceText.GetString(1071978649) + GetDestinationFolder() + ResourceText.GetString(1071978680), ex);
			return false;
		}
	}

	/// <summary>
	/// Creates a new entry from the local file and returns its id through searchConflict. The name
	/// is checked again against freshly read entries, and the upload right is required. After
	/// creation, the entry is locked, read back into dmsFile and the folder is refreshed, so the
	/// caller can version it.
	/// </summary>
	private bool UploadAndSetMetadata(string folderId, string fileName, string filePath, FieldData[] fieldData, IFileLock idocFileLock, out string searchConflict, out FileDataInfo dmsFile, out EntryLock lockedEntry)
	{
		dmsFile = null;
		lockedEntry = null;
		searchConflict = null;

		try
		{
			//check if there are files with same scan name is in dms
			if (Singleton<ConnectionManager, ConnectionManager>.Instance.GetEntries(folderId).Entries.Any((FileSystemEntry entry) => entry.Name.ToLower() == fileName.ToLower()))
			{
				Logging.WriteError(ResourceText.GetString(1071978722), fileName, GetPath());
				return false;
			}

			if (!HasRight(Credential.CanUpload))
			{
				Logging.WriteError(ResourceText.GetString(1071979380), GetPath());
				return false;
			}

			using (Stream fileStream = idocFileLock.OpenFile(filePath))
			{
				FileInfo fileInfo = null;
				try
				{
					// A FileInfo failure is swallowed, which passes null to GetFileImportDates.
					fileInfo = new FileInfo(filePath);
				}
				catch
				{
				}
				searchConflict = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().CreateFile(
					Singleton<ConsoleProgressStatus, ConsoleProgressStatus>.Instance,
					folderId,
					fileName,
					fileStream,
					fieldData,
					FileSystemEditOptions.None,
					FileImportDatesExtensions.GetFileImportDates(fileInfo));
			}
			lockedEntry = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().AcquireLock(new string[] { searchConflict }, doSetDefaultMetadata: false);
			dmsFile = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().GetFile(searchConflict);
			Singleton<ConnectionManager, ConnectionManager>.Instance.RefreshFolder(folderId, false, true);
			Logging.WriteInfo(ResourceText.GetString(1071979476), GetDestinationFolder());
			return true;
		}
		catch (FileLockedException)
		{
			throw;
		}
		catch (ServerRESTException ex)
		{
			Logging.WriteError(ResourceText.GetString(1071979030), GetDestinationFolder());
			if (ex.SubMessage != null)
			{
				Logging.WriteError(ex.SubMessage);
			}
			else
			{
				Logging.WriteError(ex.Message);
			}
			return false;
		}
		catch (Exception ex)
		{
			Logging.WriteError(ResourceText.GetString(1071980185) + GetDestinationFolder() + ResourceText.GetString(1071979094), ex);
			return false;
		}
	}
}
