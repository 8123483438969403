/*
 * Builds a PAC package of documents and metadata for a later DMS import. CreatePac must run first:
 * it loads the server's meta fields, creates an empty PAC with AutoSave off, and opens a
 * transaction. Each ImportFile call then works out the target name and folder from expressions,
 * maps metadata names to PAC fields, creates the folder chain, adds the file, and can add an
 * initial version. The lookup tables, folder cache, OCR list and import dates build up across
 * calls, so each field and folder is created once per PAC. SavePac then writes a JSON import
 * description into the PAC root, commits and saves, and Dispose releases the PAC.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.DMSXImport;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WeldaVik
{
  /// <summary>
  /// Holds the PAC and every cache for the package being built; Dispose releases only the PAC.
  /// </summary>
  internal sealed class PacImporter : IDisposable
  {
    private PACFile m_pac;
    /// <summary>
    /// Created over m_pac in CreatePac and committed in SavePac.
    /// </summary>
    private PACTransaction m_transaction;
    private AccountSettings m_actionSettings;
    private ImportSettings m_fieldMappings;
    /// <summary>
    /// UUID of the PAC field created for the mapping's archive-path key; set at most once by
    /// EvaluateFields, and rule fields go into the description only when it is set.
    /// </summary>
    private string m_fieldMappingsMetaFieldUUID;
    /// <summary>
    /// Field group that receives every field EvaluateFields creates; it is created when the first
    /// new field name appears.
    /// </summary>
    private string metaFieldContainerUUID;
    /// <summary>
    /// Root folder under which EnsureFolderPath builds every target path; it is created on the
    /// first call and reused after that.
    /// </summary>
    private string m_pacRootFolderUuid;
    private IProgressStatus m_progress = Singleton<DummyProgressStatus, DummyProgressStatus>.Instance;
    /// <summary>
    /// Maps an incoming metadata name, compared exactly and case-sensitively, to its PAC field
    /// UUID, so each name gets one field per PAC.
    /// </summary>
    private Dictionary<string, string> metaFieldUUIDLookUpTable = new Dictionary<string, string>();
    /// <summary>
    /// Maps the same names to generated field names; its count drives the next generated name, and
    /// the whole table goes into the import description.
    /// </summary>
    private Dictionary<string, string> metaFieldLookUpTable = new Dictionary<string, string>();
    /// <summary>
    /// Sub-file LUIDs of imported PDFs that the import description lists for OCR.
    /// </summary>
    private List<string> listFilesForAutomaticOCR = new List<string>();
    /// <summary>
    /// Server meta fields by exact name, filled once by LoadMetaFields.
    /// </summary>
    private Dictionary<string, MetaField> metaFieldsLookUpTable = new Dictionary<string, MetaField>();
    /// <summary>
    /// Original created and modified data per sub-file LUID, passed on through the import
    /// description.
    /// </summary>
    private Dictionary<string, FileImportDate> cachedImportDates = new Dictionary<string, FileImportDate>();
    /// <summary>
    /// Maps a normalized PAC path below the root to the UUID of the folder created for it.
    /// </summary>
    private Dictionary<string, string> m_createdPacFolders = new Dictionary<string, string>();

    #region Constructor

    /// <summary>
    /// Without fieldMapping no rule fields are written and no archive-path field is tracked.
    /// </summary>
    public PacImporter(AccountSettings settings, ImportSettings fieldMapping = null)
    {
      m_actionSettings = settings;
      m_fieldMappings = fieldMapping;
    }
    #endregion Constructor

    /// <summary>
    /// Must follow CreatePac and every ImportFile call; it writes the description, commits the
    /// transaction and saves to fileName.
    /// </summary>
    internal void SavePac(string fileName)
    {
      // Runs first so the info file is already in the PAC when the transaction is committed and
      // the file is written.
      DefineProjectAndActionVariables();

      m_transaction.CommitTransaction();
      m_pac.SaveTo(m_progress, fileName);
    }

    private void DefineProjectAndActionVariables()
    {
      PacImportDescription description = new PacImportDescription();
      // GetFolder supplies the conflict action, the same value that CheckIfPathExistsInPac tests
      // when a name is already taken.
      description.AllowCreateFolder = m_actionSettings.IsEnabled();
      description.ConflictAction = m_actionSettings.GetFolder();
      // GetPassword holds the version expression (see ProcessVersionVausExpression); with none the
      // server increments versions, otherwise the versions set in the file are used.
      if (string.IsNullOrEmpty(m_actionSettings.GetPassword()))
      {
        description.VersionMode = VersionMode.DefaultServerIncrement;
      }
      else
      {
        description.VersionMode = VersionMode.UseFileVersions;
      }

      // Lets the import map each generated PAC field name back to the original metadata name.
      foreach (KeyValuePair<string, string> valuePair in metaFieldLookUpTable)
      {
        description.MetaDataNameLookUpTable.Add(valuePair.Key, valuePair.Value);
      }

      description.OCRFiles.AddRange(listFilesForAutomaticOCR);

      // Set only when the archive-path field actually occurred in some imported file's metadata.
      if (m_fieldMappings != null && !string.IsNullOrEmpty(m_fieldMappingsMetaFieldUUID))
      {
        description.RulesSourceName = m_fieldMappings.GetSourcePath();
        description.RulesSourceDisplayName = m_fieldMappings.GetTargetPath();
        description.RulesFieldId = m_fieldMappingsMetaFieldUUID;
      }

      foreach (KeyValuePair<string, FileImportDate> importDate in cachedImportDates)
      {
        description.FileImportDates.Add(importDate.Key, importDate.Value);
      }

      byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(description));

      using (MemoryStream stream = new MemoryStream())
      {
        stream.Write(data, 0, data.Length);
        // Rewinds to the start because CreateFile reads the stream from its current position,
        // which is the end after Write.
        stream.Seek(0, System.IO.SeekOrigin.Begin);
        // Stored directly under the PAC root with no field data.
        m_pac.CreateFile(m_progress, NameResource.PacRootFolderUuid, NameResource.DMSXImportInfoMetaFileName, stream, new PacFieldData[0]);
      }
    }
    public void Dispose()
    {
      // Clearing the reference makes later Dispose calls do nothing.
      if (m_pac != null)
      {
        m_pac.Dispose();
        m_pac = null;
      }
    }

    #region Methods

    /// <summary>
    /// Initiates an automatic DMS import using the import action settings
    /// </summary>
    internal bool ImportFile(bool useTargetExpressionFor, string baseFileName, System.IO.Stream fileStream, EvaluationVars fileVariables, IList<NameValuePair> evaluatedMetaFieldData, FileImportDates cachedFileDates, out string resultTargetFileNameArchived, out string errorMessage)
    {
      // Every false return below leaves resultTargetFileNameArchived null; the returns for a null
      // field array or an empty folder UUID also leave errorMessage empty.
      resultTargetFileNameArchived = null;
      errorMessage = string.Empty;

      try
      {
        string targetFileName;
        // GetHost holds the target file name expression; it is used only when the caller asks and
        // it is non-empty, otherwise baseFileName is kept as is.
        if (useTargetExpressionFor && !string.IsNullOrEmpty(m_actionSettings.GetHost()))
        {
          try
          {
            targetFileName = ExpressionProcessing.Process(m_actionSettings.GetHost(), fileVariables);
          }
          catch (ExpressionException e)
          {
            Logging.WriteException(e);
            errorMessage = tr._("Der Dateiname konnte nicht ausgewertet werden: {0}", e.Message);
            return false;
          }
        }
        else
        {
          targetFileName = baseFileName;
        }

        //
        // Evaluate the target folder expression.
        // 
        string targetFolderString = m_actionSettings.GetUsername();

        // The GetUsername value read above is the folder expression evaluated here.
        try
        {
          targetFolderString = ExpressionProcessing.Process(targetFolderString, fileVariables);
          // With GetSkipEmpty the source's relative directory segments (a string array in
          // RelativeDirectoryName) are appended in order, e.g. folder Inbox and segments a, b give
          // Inbox/a/b with the platform separator.
          if (m_actionSettings.GetSkipEmpty())
          {
            string[] oldFoldername = fileVariables[NameResource.RelativeDirectoryName] as string[];
            if (oldFoldername != null)
            {
              foreach (string folder in oldFoldername)
              {
                targetFolderString = Path.Combine(targetFolderString, folder);
              }
            }
          }

          // Trailing separators are trimmed so the last segment is a real folder name for
          // EnsureFolderPath and for the folder name passed in UpdatePacFolderWithFieldIds.
          targetFolderString = HelperExtensions.TrimTrailingSeparators(targetFolderString);
        }
        catch (ExpressionException e)
        {
          Logging.WriteException(e);
          errorMessage = tr._("Der Dateiname konnte nicht ausgewertet werden. Fehler: {0}", e.Message);
          return false;
        }

        //
        // Evaluate the metadatas.
        //
        Dictionary<string, string> fields = null;
        if (evaluatedMetaFieldData != null)
        {
          // ToDictionary throws on a duplicate name; that reaches the outer catch and the method
          // returns false.
          fields = evaluatedMetaFieldData.ToDictionary(m => m.GetName(), m => m.GetValue());
        }
        else
        {
          fields = new Dictionary<string, string>();
        }

        //
        // Add default metadata
        //
        string targetFolderRootLuid = GetDMSTargetFolderLuid(targetFolderString);
        // GetDMSTargetFolderLuid yields the nearest existing server folder, or an empty string;
        // the FolderInfo may be null, which the ?. checks below allow for.
        FolderInfo targetFolderInfo = Singleton<ConnectionManager, ConnectionManager>.Instance.GetFolder(targetFolderRootLuid);

        try
        {
          // Defaults are added before evaluation, so they are expression-evaluated too; values the
          // caller supplied keep priority because defaults never overwrite them.
          AddDefaultMetadataToMetaDataFields(fields, targetFolderInfo, targetFileName);
          EvaluateDictionaryItems(fields, fileVariables);
        }
        catch (Exception e)
        {
          Logging.WriteException(e);
          errorMessage = tr._("Die standard Metadaten konnten nicht geladen werden: {0}", e.Unwrap().Message);
          return false;
        }

        // Evaluate the fields
        PacFieldData[] archiveFieldIds = EvaluateFields(fields);
        if (archiveFieldIds == null)
        {
          return false;
        }

        //
        // Get the target folder.
        //
        string targetPacFolderUUID;
        try
        {
          // Builds the PAC folder chain for the target path; an empty UUID aborts the import.
          targetPacFolderUUID = EnsureFolderPath(targetFolderString);
          if (string.IsNullOrEmpty(targetPacFolderUUID))
          {
            return false;
          }
        }
        catch (Exception e)
        {
          Logging.WriteException(e);
          errorMessage = tr._("Fehler bei der Erstellung des Folders: {0}, {1}.", targetFolderString, e.Unwrap().Message);
          return false;
        }

        // 
        // Get the folder informations
        // 
        PacFolderInfo folderInfo = null;
        try
        {
          // Read fresh so UpdatePacFolderWithFieldIds sees the folder's current field list.
          folderInfo = m_pac.GetFolder(targetPacFolderUUID);
        }
        catch (Exception e)
        {
          Logging.WriteException(e);
          errorMessage = tr._("Fehler beim Auslesen des Ordners: {0}, {1}.", targetFolderString, e.Unwrap().Message);
          return false;
        }

        //
        // Check whether the document already exists
        //
        CheckIfPathExistsInPac(targetPacFolderUUID, targetFolderString, ref targetFileName);

        //
        // Update the target folder
        //
        UpdatePacFolderWithFieldIds(folderInfo, archiveFieldIds, targetFolderString);

        //
        // Get the current version
        //
        DateTime createDate = DateTime.MinValue;
        // Zero means no explicit version; CreateInitialVersion turns it into 1.0.0.0.
        CKVersion createVersion = CKVersion.Zero;

        string targetFileNameFull = String.Empty;
        // OCR is requested by GetDeleteAfterRead or by the server folder's AutomaticOCR flag; a
        // null folder counts as false.
        bool doOCR = m_actionSettings.GetDeleteAfterRead() || (targetFolderInfo?.AutomaticOCR ?? false);
        // An initial version is created when GetVerifyCertificate is set or the server folder has
        // CreateVersionCreate.
        bool doCreateVersion = m_actionSettings.GetVerifyCertificate() || (targetFolderInfo?.CreateVersionCreate ?? false);

        // Full name used in messages and for the PDF check, e.g. Inbox/a plus x.pdf gives
        // Inbox/a/x.pdf.
        targetFileNameFull = NormalizePath(targetFolderString, targetFileName);

        if (doCreateVersion)
        {
          createVersion = ProcessVersionVausExpression(fileVariables);

          // With GetUseSsl the creation date comes from GetSettings().ResolveDate; without those
          // settings the file is rejected before anything is added to the PAC.
          if (m_actionSettings.GetUseSsl())
          {
            if (m_actionSettings.GetSettings() == null)
            {
              errorMessage = tr._("Die Datei wurde nicht importiert, da beim Import {0} das Export-Datum nicht geladen werden konnte.", targetFileNameFull);
              return false;
            }

            createDate = m_actionSettings.GetSettings().ResolveDate(fileVariables);
          }
        }

        //
        // Create File
        //
        string pacSubFileLuid = CreateSubFile(targetPacFolderUUID, targetFolderString, targetFileName, fileStream, archiveFieldIds);

        // The version needs the sub-file LUID, so it is created after the file, and its date is
        // set only after the version exists.
        if (doCreateVersion)
        {
          CreateInitialVersion(pacSubFileLuid, targetFileNameFull, createVersion, archiveFieldIds);

          if (m_actionSettings.GetUseSsl())
          {
            ModifyInitialVersionCreationDate(pacSubFileLuid, targetFileNameFull, createDate);
          }
        }

        // 
        // Set the global attributes
        if (doOCR && targetFileNameFull.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
        {
          // Only files whose full name ends in .pdf, ignoring case, are queued.
          listFilesForAutomaticOCR.Add(pacSubFileLuid);
        }

        if (cachedFileDates != null)
        {
          // The indexer replaces any earlier entry for the same LUID instead of throwing.
          this.cachedImportDates[pacSubFileLuid] = new FileImportDate()
          {
            Created = cachedFileDates.Created,
            CreatedBy = cachedFileDates.CreatedBy,
            Modified = cachedFileDates.Modified,
            ModifiedBy = cachedFileDates.ModifiedBy
          };
        }

        // The out value is the PAC sub-file LUID, not a file name.
        resultTargetFileNameArchived = pacSubFileLuid;
      }
      catch (Exception e)
      {
        // Exceptions thrown by the helpers (name conflicts, folder updates, version errors) end up
        // here, and their message becomes errorMessage.
        Logging.WriteException(e);
        errorMessage = e.Message;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Must run before ImportFile and SavePac; AutoSave is off, so nothing is written to disk until
    /// SavePac.
    /// </summary>
    internal void CreatePac()
    {
      // LoadMetaFields uses Dictionary.Add, so a server meta field name that occurs twice throws
      // here.
      LoadMetaFields();
      m_pac = PACFile.NewPac(m_progress, ResourceText.GetString(1072003226), false);
      m_pac.Project = ResourceText.GetString(1072001847);
      m_pac.AutoSave = false;
      m_transaction = new PACTransaction(m_pac);
    }

    private void LoadMetaFields()
    {
      foreach (MetaField metaField in Singleton<ConnectionManager, ConnectionManager>.Instance.GetMetaFields())
      {
        metaFieldsLookUpTable.Add(metaField.Name, metaField);
      }
    }

    /// <summary>
    /// Initiates the evaluation of metadata fields
    /// </summary>
    /// <param name="fields">MetaData Fields and Values</param>
    /// <returns>Array of DMS Field Datas</returns>
    private PacFieldData[] EvaluateFields(Dictionary<string, string> fields)
    {
      // Produces one PacFieldData per input field and creates PAC fields only for names not seen
      // before in this PAC.
      List<PacFieldData> fieldDataList = new List<PacFieldData>(fields.Count);

      foreach (KeyValuePair<string, string> field in fields)
      {
        string fieldUUID;
        // Keys are compared exactly, so Customer and customer become two separate PAC fields.
        if (!metaFieldUUIDLookUpTable.ContainsKey(field.Key)) // check if fieldName was already found otherwise search for fieldName
        {
          // Defines MetaField Container UUID, if not defined
          if (string.IsNullOrEmpty(metaFieldContainerUUID))
          {
            // The shared container group is created only once, before the first field is added to
            // it.
            metaFieldContainerUUID = m_pac.CreateFieldGroup(NameResource.PacMetaFieldContainerLuid, NameResource.PacOkosCustomFieldContainerName);
          }

          // Find ufd_Feld.MetaDataName matching to provided field name. 
          // On success the type and config for the field is retrieved, if not the type Text and empty config value is set.
          MetaField metaField;
          // The exact-name lookup comes first; failing that, the server list is searched ignoring
          // case, and if nothing matches the field falls back to the Text type with an empty
          // config.
          if (!metaFieldsLookUpTable.TryGetValue(field.Key, out metaField))
          {
            MetaField metaFieldFound = Singleton<ConnectionManager, ConnectionManager>.Instance.GetMetaFields().FirstOrDefault(m => m.Name.ToLower() == field.Key.ToLower());
            metaField = new MetaField
            {
              Type = metaFieldFound != null ? metaFieldFound.Type : NameResource.PacMetaFieldTextType,
              Config = metaFieldFound != null ? metaFieldFound.Config : string.Empty
            };
          }

          // The generated name is the prefix plus the number of fields created so far, e.g. the
          // third distinct key gets the prefix followed by 2.
          string fieldName = NameResource.PacMetaFieldPrefix + metaFieldLookUpTable.Count.ToString();

          // Create new PACFieldData
          fieldUUID = m_pac.CreateField(metaFieldContainerUUID, fieldName, metaField.Type, metaField.Config);

          metaFieldLookUpTable.Add(field.Key, fieldName);
          metaFieldUUIDLookUpTable.Add(field.Key, fieldUUID);
          // The first key equal to the mapping's archive path is remembered as the rules field.
          if (m_fieldMappings != null && string.IsNullOrEmpty(m_fieldMappingsMetaFieldUUID) && field.Key == m_fieldMappings.GetArchivePath())
          {
            m_fieldMappingsMetaFieldUUID = fieldUUID; // remember the uuid of the field in the pac file
          }
        }
        else
        {
          fieldUUID = metaFieldUUIDLookUpTable[field.Key];
        }
        // Control characters are stripped from the value before it is stored under the field's
        // UUID.
        fieldDataList.Add(new PacFieldData()
        {
          Data = NameValuePair.StripControlChars(field.Value),
          FieldId = fieldUUID
        });
      }

      return fieldDataList.ToArray();
    }

    /// <summary>
    /// Tries to find the luid of the folder to save data into
    /// </summary>
    /// <returns>the luid where the files will be saved into</returns>
    private static string GetDMSTargetFolderLuid(string path)
    {
      string dmsProjectLuid = null;
      // Walks up the path until the server resolves a folder.
      while (dmsProjectLuid == null)
      {
        //
        // Get the folder where the import should import to
        //
        dmsProjectLuid = Singleton<ConnectionManager, ConnectionManager>.Instance.ResolvePath(false, path, false);

        //
        // If the defined folder does not exist anymore fall-back to parent folders until we found 
        // an existing folder. If we could not find a folder where we could save the documents to then return empty string as an error.
        //
        if (dmsProjectLuid == null)
        {
          // E.g. /a/b/c unresolved tries /a/b, then /a; GetParentPath of /a is null, so an empty
          // string is returned.
          path = GetParentPath(path);
          if (string.IsNullOrEmpty(path))
          {
            return string.Empty;
          }
        }
      }
      return dmsProjectLuid;
    }

    /// <summary>
    /// Returns the UUID of the deepest folder; an empty path returns the root folder UUID.
    /// </summary>
    internal string EnsureFolderPath(string dmsFolder)
    {
      List<string> dmsFolderNames = new List<string>();
      // Separate the path into singular folder names
      while (!string.IsNullOrEmpty(dmsFolder))
      {
        // GetFileName and GetDirectoryName peel segments off the end; empty names produced by
        // trailing separators are skipped.
        string folderName = Path.GetFileName(dmsFolder);
        if (!string.IsNullOrEmpty(folderName))
        {
          dmsFolderNames.Add(folderName);
        }
        dmsFolder = Path.GetDirectoryName(dmsFolder);
      }
      // Reversed into root-first order so parents are created before their children.
      dmsFolderNames.Reverse();

      // Create initial root directory name where all folders should get created in
      string currentDMSPathToCreate = NameResource.RootPacFolder;
      if (string.IsNullOrEmpty(m_pacRootFolderUuid))
      {
        // The root folder is created once per importer under the PAC root UUID.
        m_pacRootFolderUuid = m_pac.CreateFolder(NameResource.PacRootFolderUuid, currentDMSPathToCreate, new PacFolderField[0], new PacStringKeyValue[0]);
      }
      string currentFolderUUID = m_pacRootFolderUuid;

      //
      // Create the directories
      //
      foreach (string dmsFolderName in dmsFolderNames)
      {
        //
        // Create the new folder path where the new folder should get created at
        //
        currentDMSPathToCreate = NormalizePath(currentDMSPathToCreate, dmsFolderName);

        // Check if the directory already exists in the PAC file
        if (!m_createdPacFolders.ContainsKey(currentDMSPathToCreate))
        {
          // Cache keys are cumulative normalized paths, e.g. Root/x and then Root/x/y, compared
          // case-sensitively; a cached path reuses its folder so later imports share it.
          currentFolderUUID = m_pac.CreateFolder(currentFolderUUID, dmsFolderName, new PacFolderField[0], new PacStringKeyValue[0]);
          m_createdPacFolders.Add(currentDMSPathToCreate, currentFolderUUID);
        }
        else
        {
          currentFolderUUID = m_createdPacFolders[currentDMSPathToCreate];
        }
      }
      return currentFolderUUID;
    }

    private void CheckIfPathExistsInPac(string targetPacFolderUUID, string targetFolderString, ref string targetFileName)
    {
      // A ref parameter cannot be captured in a lambda, so the name is copied to a local first.
      string fileName = targetFileName;
      IEnumerable<PacFSEntry> folderEntries = m_pac.GetEntries(targetPacFolderUUID, PacFSEntryType.SubFile);
      // Compares against sub-file entries of the target folder, ignoring case.
      if (folderEntries.Any(m => m.Name.ToLower() == fileName.ToLower())) // Check if item exists in new path
      {
        // Any conflict action other than ActionCreateNewVersionAndOverwrite throws; that action
        // instead gives the file a name unique among the folder's existing entries.
        if (m_actionSettings.GetFolder() != MelnoTec.DMS.Connection.Types.ConflictAction.ActionCreateNewVersionAndOverwrite)
        {
          throw new Exception(tr._("Die Datei konnte nicht importiert werden, da eine Datei/ein Verweis mit dem gleichen Namen im Archiv bereits existiert. Datei-Link: {0}, Namen: {1}", targetFileName, targetFolderString));
        }
        else // or rename if enabled
        {
          targetFileName = FileNameGenerator.GenerateUniqueFileName(targetFileName, folderEntries.Select(f => f.Name).ToArray());
        }
      }
    }

    private void UpdatePacFolderWithFieldIds(PacFolderInfo folderInfo, PacFieldData[] archiveFieldInfos, string targetFolderString)
    {
      PacFolderInfo targetFolderInfos = folderInfo;
      // Selects the field IDs not yet on the folder; the query is lazy and is enumerated twice,
      // both times before Fields is replaced.
      IEnumerable<string> fieldLookups = archiveFieldInfos
        .Where(fi => !targetFolderInfos.Fields.Any(oldField => fi.FieldId == oldField.FieldId))
        .Select(fd => fd.FieldId);
      if (fieldLookups.Count() > 0)
      {
        //
        // Update folder path with new field data.
        //
        List<PacFolderField> fieldLookupsList = new List<PacFolderField>();
        if (targetFolderInfos.Fields.Length > 0)
        {
          fieldLookupsList.AddRange(targetFolderInfos.Fields);
        }
        foreach (string fieldLookup in fieldLookups)
        {
          // Existing fields keep their place at the front, and new ones are appended as ReadOnly.
          fieldLookupsList.Add(new PacFolderField { FieldId = fieldLookup, Flags = PacFieldFlags.ReadOnly });
        }
        targetFolderInfos.Fields = fieldLookupsList.ToArray();
        try
        {
          // Passes the last segment of the target folder path as the folder name.
          m_pac.ModifyFolder(targetFolderInfos.Id, Path.GetFileName(targetFolderString), targetFolderInfos.Fields, new PacStringKeyValue[] { });
        }
        catch (Exception e)
        {
          throw new Exception(tr._("Die Daten konnten dem PAC-Ordner nicht hinzugefügt werden: {0}, {1}.", targetFolderString, e.Message));
        }
      }
    }

    private string CreateSubFile(string targetPacFolderUUID, string targetFolderString, string targetFileName, Stream fileStream, PacFieldData[] archiveFieldIds)
    {
      string targetFileNameFull = targetFileName;
      string pacSubFileLuid;

      // Checks entries of type File, ignoring case, whereas CheckIfPathExistsInPac checked SubFile
      // entries; a match throws.
      if (m_pac.GetEntries(targetPacFolderUUID, PacFSEntryType.File).Any(m => m.Name.ToLower() == targetFileNameFull.ToLower()))
      {
        throw new Exception(tr._("Die Datei mit dem Dateinamen: {0}, konnte nicht importiert werden, da bereits eine Datei im Zielordner {1} hinzugefügt wurde.", targetFileNameFull, targetFolderString));
      }

      //
      // Add file to the created folder 
      //
      pacSubFileLuid = m_pac.CreateFile(m_progress, targetPacFolderUUID, targetFileNameFull, fileStream, new PacFieldData[0]);

      //
      // Update file with meta fields.
      //
      if (archiveFieldIds != null && archiveFieldIds.Length > 0)
      {
        // The file is created without fields, and the field data is attached afterwards only when
        // there is any.
        m_pac.ModifyFile(pacSubFileLuid, targetFileNameFull, archiveFieldIds, new PacSubfileLink[0]);
      }

      return pacSubFileLuid;
    }

    private void CreateInitialVersion(string pacSubFileLuid, string targetFileNameFull, CKVersion createVersion, PacFieldData[] archiveFieldIds)
    {
      //
      // Create initial version
      //
      try
      {
        if (createVersion == CKVersion.Zero)
        {
          createVersion = new CKVersion(1, 0, 0, 0);
        }
        // The version carries the same field data as the file.
        m_pac.CreateVersion(pacSubFileLuid, createVersion.ToString(), archiveFieldIds.ToArray(), new PacSubfileLink[0]);
      }
      catch (Exception e)
      {
        throw new Exception(tr._("Die Datei {0} konnte nicht ins Archiv-Talrovan importiert werden, da keine initiale Version erstellt werden konnte: {1}.", targetFileNameFull, e.Message));
      }
    }


    private void ModifyInitialVersionCreationDate(string pacSubFileLuid, string targetFileNameFull, DateTime createDate)
    {
      try
      {
        // ArchiveFile receives the resolved date for the sub-file.
        m_pac.ArchiveFile(pacSubFileLuid, createDate);
      }
      catch (Exception e)
      {

        throw new Exception(tr._("Die Datei {0} konnte nicht ins Archiv-Talrovan importiert werden, da das Versions-Erstellungsdatum nicht gesetzt werden konnte: {1}.", targetFileNameFull, e.Message));
      }
    }

    /// <summary>
    /// Adds default metadata from DMS to hashtable, if exists
    /// </summary>
    /// <param name="fields"> Items to be updated that are retrieved from external system </param>
    /// <param name="targetFolderInfo"> the selected DMS folder </param>
    /// <param name="path"> the path of the archived item </param>
    private static void AddDefaultMetadataToMetaDataFields(IDictionary<string, string> fields, FolderInfo targetFolderInfo, string path)
    {
      // A null folder adds nothing.
      if (targetFolderInfo != null)
      {
        FieldData[] defaultMetadata = DMSConnection.GetDefaultMetadata(targetFolderInfo, path);

        if (defaultMetadata != null && defaultMetadata.Length > 0)
        {
          foreach (FieldData data in defaultMetadata)
          {
            // GetEntryIds pairs names with field IDs; the first name whose ID matches the
            // default's FieldId is used.
            if (Singleton<ConnectionManager, ConnectionManager>.Instance.GetEntryIds().Any(pair => pair.Value == data.FieldId))
            {
              string fieldName = Singleton<ConnectionManager, ConnectionManager>.Instance.GetEntryIds().FirstOrDefault(pair => pair.Value == data.FieldId).Key;
              // Keys already present are never overwritten by defaults.
              if (!string.IsNullOrEmpty(fieldName) && !fields.ContainsKey(fieldName))
              {
                fields.Add(fieldName, data.Data);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the parent path with a leading platform separator, or null for an empty or
    /// single-segment path.
    /// </summary>
    static string GetParentPath(string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        return null;
      }
      // Splits on both separators and drops empty parts, so /a//b/ gives the segments a and b.
      string[] dmsFolderNames = path.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

      // remove last chunk
      if (dmsFolderNames.Length > 1)
      {
        dmsFolderNames = dmsFolderNames.Take(dmsFolderNames.Count() - 1).ToArray();
        // E.g. segments a, b, c give the separator followed by a, the separator and b.
        return Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), dmsFolderNames);
      }
      else
      {
        return null;
      }

    }

    private static void EvaluateDictionaryItems(Dictionary<string, string> dictionary, EvaluationVars evaluator)
    {
      // Iterates over a snapshot of the keys so values can be reassigned during the loop;
      // evaluation errors propagate to the caller.
      foreach (string dictionaryItemsKey in (new List<string>(dictionary.Keys)))
      {
        string dictionaryValue = ExpressionProcessing.Process(dictionary[dictionaryItemsKey], evaluator);
        dictionary[dictionaryItemsKey] = dictionaryValue;
      }
    }

    /// <summary>
    /// Checks and gives back the valid version for DMS
    /// </summary>
    /// <returns>the version for the archived file in DMS</returns>
    private CKVersion ProcessVersionVausExpression(EvaluationVars fileVariables)
    {
      // GetPassword holds the version expression; an empty one yields Zero.
      if (string.IsNullOrEmpty(m_actionSettings.GetPassword()))
      {
        return CKVersion.Zero;
      }

      string versionString = m_actionSettings.GetPassword();

      try
      {
        versionString = ExpressionProcessing.Process(versionString, fileVariables);
      }
      catch (Exception e)
      {
        throw new Exception(tr._("Der Versionsausdruck konnte nicht ausgewertet werden: {0}", e.Message));
      }

      // An unparsable version string throws from CKVersion without being wrapped.
      return new CKVersion(versionString);
    }

    private static string NormalizePath(params string[] p)
    {
      // Joins the parts, then trims trailing separators so results work as cache keys and display
      // names.
      return HelperExtensions.TrimTrailingSeparators(UtilityFunctions.PathJoin(p));
    }
    #endregion Hilfsmethoden
  }
}
