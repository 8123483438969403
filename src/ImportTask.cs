using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.Common.Constants;

internal sealed class ImportTask : ImportProcessorBase
{
    ThreadDispatcher _bodywriter = new ThreadDispatcher(null);

    internal ImportTask(ImportSettings info)
        : base(info)
    {

    }

    public override bool TryApplySection(IConfig config, EvaluationVars vars)
    {
        if (!base.TryApplySection(config, vars))
        {
            return false;
        }

        // Uses "entryid" as the default target expression when none is configured.
        if (string.IsNullOrEmpty(importConfig.GetFolderPath()))
        {
            importConfig.SetFolderPath("entryid");
        }

        return true;
    }

    protected override void ImportFiles(IList<IFailureInfo> errors, IEnumerable<ImportItem2> attachments)
    {
        foreach (ImportContext attachment in attachments.OfType<ImportContext>())
        {
           try
            {
                // A message that failed to load is reported with status 3 and skipped; it never
                // reaches the server.
                if (attachment.GetMessage() == null)
                {
                    ErrorResult missing = new ErrorResult();
                    missing.SetMessageKey(attachment.GetHandle());
                    missing.SetStatus(3);
                    missing.SetMessage("Absenderadresse nicht verfügbar. Falsche Konfiguration der E-Mail-Konten und Transfer-Accounts.");
                    missing.SetKind(ResultKind.Dms);
                    errors.Add(missing);
                    continue;
                }

                string foldertest = ExpressionProcessing.Process(importConfig.GetFolderPath(), attachment.GetEvaluationVars());

                // Forces a trailing slash so the expanded text is handled as a folder path by
                // ImportFile.
                if (!foldertest.EndsWith("/", StringComparison.InvariantCultureIgnoreCase))
                {
                    foldertest += "/";
                }

                const int cache = 524288;

                // The message is written on a separate dispatcher thread while ImportFile reads
                // from the pipe. Writing first on this thread could block once the 512 KiB buffer
                // fills. The stream is closed on both success and failure so the reader sees the
                // end.
                using (PipeStream stream = new PipeStream(cache))
                {
                    Exception inreaderror = null;
                    _bodywriter.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            attachment.GetMessage().WriteTo(stream);
                            stream.Close();
                        }
                        catch (Exception ex)
                        {
                            inreaderror = ex;
                            stream.Close();
                            Logging.WriteException(ex);
                        }
                    }));

                    string entryId;
                    string entryFile;
                    // inreaderror is read after ImportFile has drained the stream, by which
                    // point the writer has closed it, so a write failure marks the message as
                    // failed even if the insert reported success.
                    if (!job.ImportFile(false, foldertest, stream, attachment.GetEvaluationVars(), attachment.GetRecords(), null, out entryId, out entryFile) || inreaderror != null || string.IsNullOrEmpty(entryId))
                    {
                        ErrorResult failed = new ErrorResult();
                        failed.SetMessageKey(attachment.GetHandle());
                        failed.SetStatus(3);
                        failed.SetMessage(string.Format("Fehler beim Zugriff auf Verzeichnis {0}, {1} wird nicht archiviert.", foldertest, entryFile));
                        failed.SetKind(ResultKind.Dms);
                        errors.Add(failed);
                    }
                    else
                    {
                        // Records the new entry id with its message handle; a duplicate entry id
                        // makes Add throw, and the outer catch then reports that message.
                        handles.Add(entryId, attachment.GetHandle());
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorResult error = new ErrorResult();
                error.SetMessageKey(attachment.GetHandle());
                error.SetStatus(3);
                error.SetMessage(string.Format("{0}, Eintrag wird nicht archiviert.", ex.Unwrap().Message));
                // Unexpected exceptions are reported as System results, separate from the Dms
                // results above.
                error.SetKind(ResultKind.System);
                error.SetError(ex);
                errors.Add(error);
            }
        }
    }
}
