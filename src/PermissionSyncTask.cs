/*
 * Assigns date-based visibility rules to documents in a DMS folder tree and prepares import
 * pipelines with optional filename matching records. CreatePipeline checks settings and delegates
 * to the subclass's ExecuteRequest. It then decides from the current DMS connection whether custom
 * credentials are on, and BuildContext later uses that flag to add a filter record to each handle.
 * GetExtraDelay runs the rule job: it resolves the root folder and the filter fields, then
 * collects every file id below the root with FetchFilesRecursive. SaveRules then turns each date
 * found in the files' field values into a rule and saves the rules batch by batch. Both entry
 * points return 0 on success and ErrorResult on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using Types = MelnoTec.DMS.Connection.Types;

internal abstract class PermissionSyncTask : SettingsProviderBase
{
    /// <summary>
    /// CreatePipeline and GetExtraDelay return this for any failure; 0 means success.
    /// </summary>
    private const int ErrorResult = 4;

    /// <summary>
    /// Set by CreatePipeline and GetExtraDelay from the DMS connection. It is true unless the
    /// connection's permissions contain the no-custom-credential type.
    /// </summary>
    bool customCredentialsEnabled = false;
    /// <summary>
    /// Expression that BuildContext evaluates for each handle; it is assigned only when custom
    /// credentials are on.
    /// </summary>
    string matchExpression = null!;
    /// <summary>
    /// Filled from the filename expressions setting by AssignInFilterParameters. While it is empty,
    /// every value passes MatchesFileNameSuffix.
    /// </summary>
    string[] fileNameSuffixes = Array.Empty<string>();
    string[] filterFieldIds = DefaultFieldIds;
    /// <summary>
    /// File ids gathered by FetchFilesRecursive for one GetExtraDelay run; the list is reset at the
    /// start of each run.
    /// </summary>
    List<string> fileIds = new();
    /// <summary>
    /// Matches a day followed either by a dot, a month and an optional dot and year, or by a slash
    /// or hyphen, a month and an optional delimited year. Years are recognised only as 19xx or
    /// 20xx. For example, a field holding '5.3.2021 or 12-1' yields '5.3.2021' and '12-1'.
    /// </summary>
    Regex dateRegex =
        new Regex(
            "    # days\r\n                ([0,1]?[0-9]|2[0-9]|3[0-1])\r\n                (\r\n                # .\r\n                [.]\r\n                # months\r\n                (\r\n                1[0-2]|0?[1-9]\r\n                )\r\n                (\r\n                # .\r\n                [.]\r\n                # years to come, change it on 02.01.2100 :D\r\n                ((19|20)\\d{2,2})\r\n                )?\r\n                |\r\n                (\r\n                # delimiter\r\n                [/-]\r\n                # months\r\n                (\r\n                1[0-2]|0?[1-9]\r\n                )\r\n                (\r\n                # delimiter\r\n                [/-]\r\n                # years to come\r\n                (\r\n                (19|20)\\d{2,2}\r\n                )\r\n                )?\r\n                )\r\n                )", RegexOptions.IgnorePatternWhitespace);

    protected PermissionSyncTask(string codeFile, IConfig config, string prefix) : base(codeFile, config, prefix)
    {
    }

    protected abstract (int, IFilterPipeline) ExecuteRequest(IImportJob job, EvaluationVars evaluationVars, ImportSettings settings);

    /// <summary>
    /// The steps run in order: settings check, import settings with fixed resource paths, the
    /// subclass request, then the custom-credential check.
    /// </summary>
    protected override (int, IFilterPipeline) CreatePipeline(IImportJob job, EvaluationVars evaluationVars)
    {
        // Input parameters
        (int, IFilterPipeline) result;
        try
        {
            // A settings error stops here with ErrorResult and a null pipeline, before the
            // subclass is called.
            CheckSetting(false); // Input parameters
        }
        catch (Exception ex)
        {
            Logging.WriteError("An error occurred while assign IN parameters", ex);
            return (ErrorResult, null!);
        }

        ImportSettings importSettings = new ImportSettings();
        importSettings.SetSourcePath(ResourceText.GetString(1071985912));
        importSettings.SetTargetPath(ResourceText.GetString(1071986439));
        importSettings.SetArchivePath(ResourceText.GetString(1071986451));
        // A nonzero result means the subclass failed; it is passed back as is, and the credential
        // check is skipped.
        result = ExecuteRequest(job, evaluationVars, importSettings);
        if (result.Item1 != 0)
        {
            return result;
        }

        // Custom Credentials Enabled
        // #20176: do not allow service account upload or role assignment when cust cred not set in ERPB!
        customCredentialsEnabled = !Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration.Permissions.Contains(DMSConnection.NO_CUSTOM_CREDENTIAL_TYPE);
        // With custom credentials on, the match expression defaults to TRUE and the suffix list is
        // read. With them off, any configured matching setting counts as a configuration error.
        if (customCredentialsEnabled)
        {
            matchExpression = Config.GetStringSetting("Semicolon Matching Enabled", "TRUE");
            AssignInFilterParameters();
        }
        else if (!string.IsNullOrEmpty(Config.GetStringSetting("Semicolon Matching Enabled", (string?)null)))
        {
            Logging.WriteError("Custom Credentials Enabled is disabled (incorrect setting) but filter is set");
            return (ErrorResult, null!);
        }

        return result;
    }

    /// <summary>
    /// Fills the handle for one item. Variables from the provider and then from the caller are
    /// copied onto it, and cloned copies of the entries are added to its records. With custom
    /// credentials on, one extra record joins the matching filter values.
    /// </summary>
    protected ImportItem2 BuildContext(IEvaluationProvider provider, IEvaluableHandle handle, EvaluationVars evaluationVars)
    {
        foreach (var valueToTest in provider.GetEvaluationVars())
        {
            HelperExtensions.SetVar(handle.GetEvaluationVars(), valueToTest.Key, valueToTest.Value);
        }

        foreach (var varsItem in evaluationVars)
        {
            HelperExtensions.SetVar(handle.GetEvaluationVars(), varsItem.Key, varsItem.Value);
        }

        // #11460
        foreach (NameValuePair description in entries)
        {
            handle.GetRecords().Add((NameValuePair)description.Clone());
        }

        // custom credentials enabled?
        if (customCredentialsEnabled && !string.IsNullOrEmpty(matchExpression))
        {
            // evaluate match parameters
            var filters = ExpressionProcessing
                .Process(matchExpression, handle.GetEvaluationVars())
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> matchingFilters = new();
            // Example: with suffix 'pdf' and an expression that evaluates to 'a.pdf; b.txt;', the
            // split gives 'a.pdf' and ' b.txt'. Trimming and suffix matching then keep only
            // 'a.pdf'.
            foreach (var f in filters.Select(f1 => f1.Trim()).Where(MatchesFileNameSuffix))
            {
                matchingFilters.Add(f);
            }

            // generate our matching filter
            if (matchingFilters.Count > 0)
            {
                // No record is added when nothing matches, so such handles carry no filter record.
                IList<NameValuePair> matchManipulationsRoot = handle.GetRecords();
                NameValuePair matchManipulation = new();
                matchManipulation.SetName(ResourceText.GetString(1071986451));
                matchManipulation.SetValue(string.Join(";", matchingFilters.ToArray()));
                matchManipulationsRoot.Add(matchManipulation);
            }
        }

        return handle;
    }

    void AssignInFilterParameters()
    {
        // The suffix list is replaced only when the setting is non-empty; otherwise the previous
        // list stays, which is empty at first.
        string inValue = Config.GetStringSetting("Filename expressions", string.Empty);
        if (!string.IsNullOrEmpty(inValue))
        {
            fileNameSuffixes = inValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    bool MatchesFileNameSuffix(string s)
    {
        // Case-insensitive suffix test. For example, 'Report.PDF' passes with suffix 'pdf', and
        // every string passes when no suffixes are set.
        return fileNameSuffixes.Length == 0 || fileNameSuffixes.Any(suffix => s.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Starts the demand evaluation.
    /// </summary>
    /// <returns>Result of demand evaluation.</returns>
    internal override int GetExtraDelay()
    {
        #region Assign parameters

        try
        {
            CheckSetting(false);
        }
        catch (Exception ex)
        {
            Logging.WriteError("An error occurred while assign IN parameters", ex);
            return ErrorResult;
        }

        // Custom Credentials Enabled
        // #20176: do not allow service account upload or role assignment when cust cred not set in ERPB!
        customCredentialsEnabled = !Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration.Permissions.Contains(DMSConnection.NO_CUSTOM_CREDENTIAL_TYPE);
        // Unlike CreatePipeline, this job cannot run at all without custom credentials, so it
        // fails at once.
        if (!customCredentialsEnabled)
        {
            // not set in ERPB
            Logging.WriteError("Filter functionality is disabled in the locked account! Please delete the command or activate the locked account 'DMS_SERVICE_UPDATE_CUSTOM_CRED'!");
            return ErrorResult;
        }

        #endregion Assign parameters

        try
        {
            fileIds = new List<string>();
            DMSConnection dmsConnection = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection();
            string id = Config.GetStringSetting("Root Directory");
            Types.PathResult pathResult = dmsConnection.ResolvePath(id);

            // Reloads the suffix list, which here limits which dates ExtractDates keeps.
            AssignInFilterParameters();

            // build resource ids from filter names
            string fieldNames = Config.GetStringSetting("Document table metadata filter", string.Empty)!;
            if (!string.IsNullOrEmpty(fieldNames))
            {
                List<string> fieldIds = new();
                // Each configured name must match a root entry name, ignoring case. An unknown
                // name aborts the whole run with ErrorResult.
                string[] fieldNameParts = fieldNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
                for (int i = 0; i < fieldNameParts.Length; i++)
                {
                    string fieldName = fieldNameParts[i];
                    var f = Singleton<ConnectionManager, ConnectionManager>.Instance.GetRootEntries()?.FirstOrDefault(item =>
                        item.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                    if (f != null)
                    {
                        fieldIds.Add(f.Id);
                    }
                    else
                    {
                        throw new Exception("Document table metadata filter: ERP-Filter name '" + fieldName + "' not found!");
                    }
                }

                // Reached when the setting holds only separators, such as ';;', which splits into
                // no names.
                if (fieldIds.Count == 0)
                {
                    throw new Exception("Document table metadata filter: No fields selected!");
                }

                filterFieldIds = fieldIds.ToArray();
            }
            else
            {
                // An empty setting restores the default fields, replacing any ids kept from an
                // earlier run.
                filterFieldIds = DefaultFieldIds;
            }

            ProgressStatusExt.Status(Singleton<ConsoleProgressStatus, ConsoleProgressStatus>.Instance, -1, "Get files...");
            // Fills fileIds; rules are saved only when at least one file was found.
            FetchFilesRecursive(dmsConnection, pathResult.Id);

            if (fileIds.Count > 0)
            {
                SaveRules(ProgressStatusExt.GetProgressRange(Singleton<ConsoleProgressStatus, ConsoleProgressStatus>.Instance, 0, 100, string.Empty),
                    dmsConnection);
            }
        }
        catch (Exception ex)
        {
            Logging.WriteError("Exception aborting filter", ex);
            return ErrorResult;
        }
        return 0;
    }

    /// <summary>
    /// Walks the tree depth-first: the files in each folder are appended before its subfolders are
    /// visited. A failure in one folder is logged and loses only that folder's subtree; the rest of
    /// the walk continues.
    /// </summary>
    private void FetchFilesRecursive(DMSConnection dmsConnection, string id)
    {
        try
        {
            var entriesResult = dmsConnection.GetChildEntries(id, Types.FileSystemEntryType.Folder | Types.FileSystemEntryType.File);
            fileIds.AddRange(entriesResult?.Entries?.Where(i => i.Type == Types.FileSystemEntryType.File)
                .Select(i => i.Id).ToArray() ?? Array.Empty<string>());
            string[] childFolderIds = entriesResult?.Entries?.Where(i => i.Type == Types.FileSystemEntryType.Folder)
                .Select(i => i.Id).ToArray() ?? Array.Empty<string>();
            foreach (string childFolderId in childFolderIds)
            {
                FetchFilesRecursive(dmsConnection, childFolderId);
            }
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
        }
    }

    private void SaveRules(IProgressStatusRange progressStatus, DMSConnection client)
    {
        var offset = 0;
        // Example: 2500 ids are sent in batches of 1000, 1000 and 500.
        const int batchSize = 1000;

        var processed = 0;
        // Scaled by 10 so that processed * 1000 / total gives a percentage. For example, 250 of
        // 500 files gives 250000 / 5000 = 50.
        var total = fileIds.Count * 10;

        string[] idsToQuery = new string[batchSize];

        // log list length
        Logging.WriteInfo("File id-list contains [{0}] entries, processing in... ", fileIds.Count);

        while (offset < fileIds.Count)
        {
            var count = Math.Min(fileIds.Count - offset, batchSize);
            if (count < batchSize)
            {
                // A shorter array for the last batch keeps ids from the previous batch out of the
                // GetFiles call.
                idsToQuery = new string[count];
            }
            fileIds.CopyTo(offset, idsToQuery, 0, count);
            offset += count;
            try
            {
                List<Types.SaveRulesInfo> list = new();
                ProgressStatusExt.Status(progressStatus, -1, "Retrieving file information...");

                // fetch files
                var files = client.GetFiles(idsToQuery, default(Types.GetFilesFlag));

                // fetch versions
                Types.VersionInfo[]? versions = null;
                // Versions are fetched in one call, and only for files on their last version; the
                // other files use their own field data.
                if (files.Any(i => i.OnLastVersion))
                {
                    ProgressStatusExt.Status(progressStatus, -1, "Retrieving version information...");
                    versions = client.GetVersions(files.Where(i => i.OnLastVersion).Select(i => i.Id).ToArray(), true);
                }

                foreach (var file in files)
                {
                    if (!file.AccessDenied)
                    {
                        // generate rules
                        List<Types.CredRule> credRules = new();
                        Types.FieldData[]? fieldValues;
                        if (file.OnLastVersion)
                        {
                            // Picks this file's version entry at its maximum version. Without one,
                            // the file gets no rules but still gets a save entry.
                            Types.VersionInfo? version = versions?.FirstOrDefault(v => v.Id == file.Id && v.Version == file.MaxVersion);
                            fieldValues = version != null ? version.FieldData : null;
                        }
                        else
                        {
                            fieldValues = file != null ? file.FieldData : null;
                        }

                        if (fieldValues != null)
                        {
                            // Only fields listed in filterFieldIds are scanned. Each date found
                            // becomes a placeholder rule that grants visibility and denies
                            // nothing.
                            fieldValues.Where(l => filterFieldIds.Contains(l.FieldId))
                                .ToList()
                                .ForEach(fieldData =>
                                {
                                    // one rule per date value found in the field
                                    foreach (string name in ExtractDates(fieldData.Data))
                                    {
                                        Types.CredRule rule = new()
                                        {
                                            ResourceId = file.Id,
                                            Object = new Types.CredObject()
                                            {
                                                Type = Types.CredObjectType.Placeholder,
                                                Name = name
                                            },
                                            Allowed = AllowedCredentials,
                                            Denied = DeniedCredentials,
                                            SourceName = ResourceText.GetString(1071985912),
                                            SourceDisplayName = ResourceText.GetString(1071986439)
                                        };
                                        credRules.Add(rule);
                                    }
                                });
                        }

                        // Every accessible file gets an entry, even one with no rules, with
                        // inheritance kept and inaccessible items not hidden.
                        list.Add(new Types.SaveRulesInfo()
                        {
                            Object = file.Id,
                            Rules = credRules.ToArray(),
                            StopInheritance = false,
                            HideInaccessible = false,
                            SourceName = ResourceText.GetString(1071985912),
                            SourceDisplayName = ResourceText.GetString(1071986439)
                        });

                    }
                    else
                    {
                        // Files without access get no entry, but they still count toward progress.
                        Logging.WriteInfo(" - no permissions to document '" + Path.Combine(file.Path, file.Name) + "' (not shown in filter!)!");
                    }

                    processed += 1;
                    ProgressStatusExt.Status(progressStatus, processed * 1000d / total, "Filter files...");
                }

                // Rules are saved once per batch, and only when the batch produced at least one
                // entry.
                if (list.Count > 0)
                {
                    ProgressStatusExt.Status(progressStatus, processed * 1000d / total, "save credential rules");
                    client.SaveCredRules(list.ToArray());
                    ProgressStatusExt.Status(progressStatus, processed * 1000d / total, "end save credential rules");
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                // A failed batch is logged and progress jumps to the end of that batch, since
                // offset already points past it; later batches still run.
                processed = offset;
            }
        }
    }

    private IEnumerable<string> ExtractDates(string value)
    {
        MatchCollection matches = dateRegex.Matches(value);
        // Only dates that pass MatchesFileNameSuffix are returned. With suffixes configured, a
        // date must end with one of them; with none, every match is kept.
        IEnumerable<string>? dates = matches?.OfType<Match>().Select(m => m.Value).Where(d => MatchesFileNameSuffix(d));
        return dates ?? Array.Empty<string>();
    }

    /// <summary>
    /// Credentials granted by each rule
    /// </summary>
    static Types.Credential[] AllowedCredentials = new[] { Types.Credential.Visible };

    /// <summary>
    /// Credentials denied by each rule
    /// </summary>
    static Types.Credential[] DeniedCredentials = new Types.Credential[0];

    /// <summary>
    /// Default document table fields used when no filter is configured
    /// </summary>
    private static string[] DefaultFieldIds = new[] { "Fname", "Fdesc", "Fop", "Fplant" };
}
