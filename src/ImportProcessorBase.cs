/*
 * Builds an import package from a batch of items, uploads it to the DMS connection as a background
 * job, and turns the job's outcome into one result per item. TryApplySection must succeed first,
 * because Filter reads importConfig. Filter creates the package job, lets the subclass add files
 * through ImportFiles, saves the package to a temporary file and disposes the job; RunImport then
 * uploads that file and polls notifications until the job ends. Subclasses fill handles with
 * document id to item handle pairs, and CollectResults uses them to map the server's per-document
 * outcome back to items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection.Types;
using Newtonsoft.Json;
using WeldaVik;

using PacImportResult = MelnoTec.DMS.Connection.DMSXImport.PacImportResult;
using PacImportNegativeResponse = MelnoTec.DMS.Connection.DMSXImport.PacImportNegativeResponse;

internal abstract class ImportProcessorBase : EntryNameProviderBase
{
    protected ImportSettings2 importConfig;
    protected PacImporter job;
    private ImportSettings settings;
    protected abstract void ImportFiles(IList<IFailureInfo> results, IEnumerable<ImportItem2> items);
    /// <summary>
    /// Maps document ids returned by the package job to the item handle they came from; subclasses
    /// write it in ImportFiles and CollectResults reads it.
    /// </summary>
    protected Dictionary<string, ArchiveItemBase> handles = new Dictionary<string, ArchiveItemBase>();

    internal ImportProcessorBase(ImportSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Fails if the base section fails or if the import settings cannot be created from the config;
    /// in either case importConfig cannot be used by Filter.
    /// </summary>
    public override bool TryApplySection(IConfig config, EvaluationVars vars)
    {
        if (!base.TryApplySection(config, vars))
        {
            return false;
        }
        importConfig = ImportSettings2.Create(config, vars);
        if (importConfig == null)
        {
            return false;
        }
        return true;
    }

    public override IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> items)
    {
        List<IFailureInfo> results = new List<IFailureInfo>();
        // The temporary file is created up front so the outer finally can delete it on every path;
        // a failure to delete it is ignored.
        string pacFile = Path.GetTempFileName();
        try
        {
            AccountSettings account = new AccountSettings();
            account.SetSettings(importConfig.GetCacheOptions());
            account.SetHost(importConfig.GetFolderPath());
            account.SetUsername(importConfig.GetConnectionHost());
            account.SetUseSsl(importConfig.GetRequireDatabase());
            account.SetVerifyCertificate(importConfig.GetAllowOverwrite());
            account.SetDeleteAfterRead(importConfig.GetSkipExisting());
            account.SetSkipEmpty(importConfig.GetIsEnabled());
            account.SetPassword(importConfig.GetFilter());
            account.SetEnabled(importConfig.GetUseSsl());
            account.SetFolder(importConfig.GetMode().ToString());
            try
            {
                // Paket erstellen, Dateien hinzufügen und in die temporäre Datei speichern
                job = new PacImporter(account, settings);
                job.CreatePac();
                ImportFiles(results, items);
                job.SavePac(pacFile);
            }
            finally
            {
                // The job is disposed before the upload with trace listeners detached, so log
                // output from disposal is muted, and a disposal exception is only logged, not
                // rethrown.
                ListenerSuspender.RunWithoutListeners(DisposeJob);
            }
            // Reached only when building the package did not throw; any exception from building,
            // uploading or polling lands in the catch below and is logged, and the affected items
            // fall through to the default error.
            RunImport(results, pacFile);
        }
        catch (Exception exc)
        {
            Logging.WriteException(exc);
        }
        finally
        {
            try
            {
                if (File.Exists(pacFile))
                {
                    File.Delete(pacFile);
                }
            }
            catch
            {
            }
        }

        // Alle Einträge ohne Ergebnis gelten als nicht importiert
        foreach (ImportItem2 item in items.Where(i => !results.Any(r => ReferenceEquals(r.GetHandle(), i.GetHandle()))))
        {
            // Every item whose handle has no result, compared by reference equality, gets this
            // error; for example, a file accepted into the package but absent from both lists of
            // the server result. items is enumerated again here, after ImportFiles.
            ErrorResult error = new ErrorResult();
            error.SetMessageKey(item.GetHandle());
            error.SetStatus(3);
            error.SetMessage(string.Format(ResourceText.GetString(1072003537)));
            error.SetKind(ResultKind.Error);
            results.Add(error);
        }
        return results;
    }

    private void RunImport(IList<IFailureInfo> results, string pacFile)
    {
        if (File.Exists(pacFile))
        {
            Logging.WriteInfo(ResourceText.GetString(1072003140));
            int jobId;
            bool running;
            using (FileStream stream = new FileStream(pacFile, FileMode.Open))
            {
                jobId = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().DMSXImport(ResourceText.GetString(1072003175), stream, ResourceText.GetString(1072003226));
            }
            // Polls every 500 ms. The notifications in a batch are processed in order, so a later
            // one in the same batch can override the running value set by an earlier one.
            running = true;
            while (running)
            {
                Thread.Sleep(500);
                Notification[] notifications = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().GetJobNotifications(jobId);
                if (notifications != null && notifications.Length != 0)
                {
                    foreach (Notification notification in notifications)
                    {
                        switch (notification.Type)
                        {
                            // Progress and Info leave running unchanged; continue moves to the
                            // next notification of the foreach, not to the while loop.
                            case NotificationType.Progress:
                                continue;
                            case NotificationType.Info:
                                continue;
                            case NotificationType.Suspended:
                                // A suspended job is resumed and polling goes on, because
                                // ResumeJob returns true.
                                running = ResumeJob(jobId, notification.Values);
                                continue;
                            case NotificationType.Completed:
                                CollectResults(notification.Values, results);
                                running = false;
                                continue;
                            case NotificationType.Error:
                                Logging.WriteError(((Exception)notification.Error).Message);
                                if (!string.IsNullOrEmpty(notification.Error.SubMessage))
                                {
                                    Logging.WriteError(notification.Error.SubMessage);
                                }
                                running = false;
                                continue;
                        }
                        // Only reached for a notification type not listed above, which stops
                        // polling.
                        running = false;
                    }
                }
            }
        }
    }

    private void DisposeJob()
    {
        if (job != null)
        {
            job.Dispose();
        }
    }

    /// <summary>
    /// Without the result key nothing is added, and all items fall to the default error in Filter.
    /// Ids absent from handles are ignored. A deserialization error is logged, and any results
    /// added before it are kept.
    /// </summary>
    private void CollectResults(Dictionary<string, string> values, IList<IFailureInfo> results)
    {
        if (values.ContainsKey(ResourceText.GetString(1072003237)))
        {
            try
            {
                PacImportResult importResult = JsonConvert.DeserializeObject<PacImportResult>(values[ResourceText.GetString(1072003237)]);
                foreach (string documentId in importResult?.Successfull ?? Enumerable.Empty<string>())
                {
                    if (handles.ContainsKey(documentId))
                    {
                        ErrorResult success = new ErrorResult();
                        success.SetMessageKey(handles[documentId]);
                        success.SetStatus(0);
                        success.SetMessage(string.Format(ResourceText.GetString(1071987144)));
                        success.SetKind(ResultKind.Success);
                        results.Add(success);
                    }
                }
                foreach (KeyValuePair<string, PacImportNegativeResponse> failed in importResult?.NonSuccessfull ?? Enumerable.Empty<KeyValuePair<string, PacImportNegativeResponse>>())
                {
                    if (handles.ContainsKey(failed.Key))
                    {
                        string message = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().ParseDMSXImportResult(failed.Value.Type, failed.Value.Code, failed.Value.Message);
                        ErrorResult error = new ErrorResult();
                        error.SetMessageKey(handles[failed.Key]);
                        error.SetStatus(3);
                        // The message the connection builds from type, code and text is used when
                        // it is non-empty; otherwise a generic text is used.
                        error.SetMessage(!string.IsNullOrEmpty(message) ? message : string.Format(ResourceText.GetString(1071973397)));
                        error.SetKind(ResultKind.Error);
                        results.Add(error);
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.WriteException(exc);
            }
        }
    }

    private bool ResumeJob(int jobId, IDictionary<string, string> values)
    {
        bool running = true;
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        // A resume parameter is sent only when the suspend reason matches a specific resource
        // value; otherwise the job is resumed with no parameters.
        if (values.ContainsKey(ResourceText.GetString(1071984278)) && values[ResourceText.GetString(1071984278)] == ResourceText.GetString(1072003248))
        {
            parameters.Add(ResourceText.GetString(1072003290), ResourceText.GetString(1071979752));
        }
        Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().ResumeBackgroundJob(jobId, parameters);
        return running;
    }
}
