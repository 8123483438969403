/*
 * Configures and runs an import that sends files to a BAF connection. BafImportTask reads the
 * application name, the import id and an optional JSON file path from its settings when it is
 * built. PrepareContext then opens a connection through the shared ConnectionManager and returns a
 * BafImportHandler as the pipeline. For each entry, CreateImporterForFileImportSub finds the
 * matching import definition, optionally expands and normalises the JSON file, and yields either
 * an ImportSource or a warning failure. BafImportHandler.Filter then sends each ImportSource with
 * its file stream to PerformImport and collects one result per source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.BAF.Connection;

internal sealed class BafImportTask : ImportRunBase
{
    private string applicationName;
    private string importId;
    private string importFilePath;
    private BAFConnection bafConnection;

    /// <summary>
    /// The application name and the import id are both required, and a missing or blank value
    /// throws, so a misconfigured entry fails at construction. The file path setting is optional
    /// and is stored as returned; a null or empty value makes the JSON step be skipped later.
    /// </summary>
    public BafImportTask(string name, IConfig config) : base(name, config)
    {
        var s = config.GetStringSetting(ResourceText.GetString(1071986810));
        if (string.IsNullOrWhiteSpace(s))
            throw new Exception(ResourceText.GetString(1071986824));
        SetApplicationName(s);

        s = config.GetStringSetting(ResourceText.GetString(1071986853));
        if (string.IsNullOrWhiteSpace(s))
            throw new Exception(ResourceText.GetString(1071986870));
        SetImportId(s);
        SetImportFilePath(config.GetStringSetting(ResourceText.GetString(1071986903)));
    }

    public string ApplicationName()
    {
        return applicationName;
    }

    public void SetApplicationName(string applicationName)
    {
        this.applicationName = applicationName;
    }

    public string ImportId()
    {
        return importId;
    }

    public void SetImportId(string id)
    {
        importId = id;
    }

    public string ImportFilePath()
    {
        return importFilePath;
    }

    public void SetImportFilePath(string jsonFile)
    {
        importFilePath = jsonFile;
    }

    public BAFConnection Connection()
    {
        return bafConnection;
    }

    public void SetConnection(BAFConnection value)
    {
        bafConnection = value;
    }

    /// <summary>
    /// Yields null instead of a job when FileArchiver.Configure reports failure.
    /// </summary>
    protected override IImportJob CreateVars(EvaluationVars vars)
    {
        var res = new FileArchiver();
        if (!res.Configure(Config, vars))
            return null;
        return res;
    }

    /// <summary>
    /// Returns a status code with the pipeline. The result is 4 with no pipeline when the
    /// connection section is missing or no connection is obtained, and 0 with a new
    /// BafImportHandler otherwise. The connection is also stored on the task.
    /// </summary>
    public override (int, IFilterPipeline) PrepareContext(IImportJob job, EvaluationVars vars)
    {
        if (!Config.HasSection(ResourceText.GetString(1071987965)))
        {
            Logging.WriteError(ResourceText.GetString(1071986943));
            return (4, null);
        }

        SetConnection(Singleton<ConnectionManager, ConnectionManager>.Instance.GetBafConnection(
            ConnectionManager.GetConnectionSection(Config),
            ResourceText.GetString(1071987500),
            ConnectionManager.ResolveUser(Config)));

        if (Connection() == null) // some error in e.g. connection setting
            return (4, null);

        return (0, new BafImportHandler());
    }

    public override void CreateImporterForFileImportSub(IDocumentHandleProvider provider, out ImportItem2 item,
        out IFailureInfo failure)
    {
        // A definition matches when its id equals ImportId and either its application name or its
        // application id equals the configured application name; the first match wins. If nothing
        // matches, the method throws before either out parameter is assigned.
        ImportDefinition importDefinition = Singleton<ConnectionManager, ConnectionManager>.Instance.GetImports()
            .FirstOrDefault(c => ((c.ApplicationName == ApplicationName())
                || (c.ApplicationId == ApplicationName())) && (c.Id == ImportId()));

        if (importDefinition == null)
            throw new Exception(string.Format(ResourceText.GetString(1071987523),
                ImportId(), ApplicationName()));

        item = null;
        failure = null;

        // Only ExpressionEntry providers are handled; any other provider returns with both item
        // and failure left null.
        var entry = provider as ExpressionEntry;
        if (entry == null)
            return;

        string jsonString = null;

        // An empty path skips the JSON step, and jsonString stays null for the ImportSource.
        if (!string.IsNullOrEmpty(ImportFilePath()))
        {
            try
            {
                string fullPath;
                string[] readLines;

                try
                {
                    // The configured path is first expanded against the entry's variables, so each
                    // entry may resolve to its own file. A failure during expansion is rewrapped
                    // with its own message.
                    fullPath = Path.GetFullPath(ExpressionProcessing.Process(ImportFilePath(), entry.GetEvaluationVars()));
                }
                catch (Exception error)
                {
                    throw new Exception(ResourceText.GetString(1071988369), error);
                }

                if (!File.Exists(fullPath))
                {
                    throw new Exception(ResourceText.GetString(1071988435) + fullPath
                        + ResourceText.GetString(1071988473));
                }

                // Each line is expanded on its own before the lines are joined, and an empty file
                // skips expansion.
                readLines = File.ReadAllLines(fullPath);
                if (readLines.Length != 0)
                    readLines = ExpressionProcessing.Process(readLines, entry.GetEvaluationVars());

                try
                {
                    // Round-tripping through a dictionary checks that the text is a JSON object,
                    // accepts trailing commas and writes it back indented. Any parse error is
                    // rewrapped.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(
                        string.Join(ResourceText.GetString(1071987612), readLines), new JsonSerializerOptions()
                        {AllowTrailingCommas = true});

                    jsonString = JsonSerializer.Serialize(dict, new JsonSerializerOptions()
                        {WriteIndented = true});
                }
                catch (Exception error)
                {
                    throw new Exception(ResourceText.GetString(1071987604), error);
                }
            }
            catch (Exception ex)
            {
                // Any failure in this block, including the missing-file and parse errors thrown
                // above, is logged and turned into a warning with status 3, and no item is
                // produced.
                Logging.WriteError(ex.Message, ex);

                var exceptionLog = new ErrorResult();
                exceptionLog.SetMessageKey(entry.GetHandle());
                exceptionLog.SetStatus(3);
                exceptionLog.SetMessage(string.Format(ResourceText.GetString(1071987671), entry.GetLabel()));
                exceptionLog.SetKind(ResultKind.Warning);

                failure = exceptionLog;
                return;
            }
        }

        // The entry's label is tested as a file path. Only an existing file becomes an
        // ImportSource, which carries the definition, the entry and the normalised JSON text or
        // null.
        if (File.Exists(entry.GetLabel()))
        {
            item = new ImportSource(importDefinition, entry, jsonString);
            return;
        }

        // A missing file produces the same warning and status as a failed JSON step.
        var missingFileLog = new ErrorResult();
        missingFileLog.SetMessageKey(entry.GetHandle());
        missingFileLog.SetStatus(3);
        missingFileLog.SetMessage(string.Format(ResourceText.GetString(1071987671), entry.GetLabel()));
        missingFileLog.SetKind(ResultKind.Warning);

        failure = missingFileLog;
    }
}

/// <summary>
/// Pipeline stage that pushes each prepared ImportSource to the connection one at a time and
/// reports each outcome instead of stopping at the first error.
/// </summary>
internal sealed class BafImportHandler : IFilterPipeline
{
    public BafImportHandler()
    {
    }

    public IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> items)
    {
        var logValues = new List<IFailureInfo>();

        // Items of other types are skipped and produce no result.
        foreach (var source in items.OfType<ImportSource>())
        {
            try
            {
                Logging.WriteInfo(ResourceText.GetString(1071987074), source.GetSession().GetLabel());

                using (source.OpenStream())
                {
                    var importObjs = new List<ImportBase>();
                    // The source name is sent as an extra data entry only when it is non-empty;
                    // the file entry is added for every source.
                    if (!string.IsNullOrEmpty(source.GetSourceName()))
                    {
                        importObjs.Add(new ImportData {Key = ResourceText.GetString(1071987106), Data = source.GetSourceName()});
                    }

                    importObjs.Add(new ImportFile
                    {
                        Key = ResourceText.GetString(1071987125), Filename = source.GetSession().GetLabel(),
                        Stream = source.OpenStream(),
                    });

                    // The call runs synchronously through CallSync on the connection returned by
                    // CurrentBafConnection, not on a connection held by the task. It passes the
                    // definition's application id rather than the configured name.
                    BAFConnection.CallSync<string, string, List<ImportBase>>(
                        Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentBafConnection().PerformImport,
                        source.GetDefinition().ApplicationId, source.GetDefinition().Id, importObjs);
                }

                // Reached only when the import call returns without throwing; status 0 marks
                // success.
                var result = new ErrorResult();
                result.SetMessageKey(source.GetHandle());
                result.SetStatus(0);
                result.SetMessage(string.Format(ResourceText.GetString(1071987144)));
                result.SetKind(ResultKind.Success);
                logValues.Add(result);
            }
            catch (MelnoTec.ERP.Util.FileLockedException ex)
            {
                // A locked file becomes a warning with status 7 and the exception attached,
                // without going to the exception log, which keeps it apart from other failures.
                var result = new ErrorResult();
                result.SetMessageKey(source.GetHandle());
                result.SetStatus(7);
                result.SetMessage(string.Format(ResourceText.GetString(1071987193),
                    source.GetSession().GetLabel(), ExceptionExtensions.Unwrap(ex).Message));
                result.SetKind(ResultKind.Warning);
                result.SetError(ex);
                logValues.Add(result);
            }
            catch (Exception ex)
            {
                // Any other failure is logged in full and reported as an error with status 3,
                // using the message of the unwrapped exception.
                Logging.WriteException(ex);

                var result = new ErrorResult();
                result.SetMessageKey(source.GetHandle());
                result.SetStatus(3);
                result.SetMessage(string.Format(ResourceText.GetString(1071986762),
                    ExceptionExtensions.Unwrap(ex).Message));
                result.SetKind(ResultKind.Error);
                logValues.Add(result);
            }
        }

        return logValues;
    }
}
