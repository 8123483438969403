/*
 * Adds each file-based import item to the package that the base class is building, one file at a
 * time. Only ProcessingContext items are handled here; any other item type is skipped and later
 * gets the base class's default error. A file that is missing, is rejected by the package job, or
 * throws gets a result entry right away. An accepted file only records its document id against the
 * item handle, so the base class can report the server's outcome later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.ERP.Util;

internal sealed class FileImportProcessor : ImportProcessorBase
{
    /// <summary>
    /// Each file is opened through this lock; a FileLockedException thrown from here is reported
    /// with status 7 instead of 3.
    /// </summary>
    private IFileLock fileLock;
    private bool useFileDates;

    internal FileImportProcessor(IFileLock fileLock, ImportSettings settings = null, bool useFileDates = false) : base(settings)
    {
        this.fileLock = fileLock;
        this.useFileDates = useFileDates;
    }

    protected override void ImportFiles(IList<IFailureInfo> results, IEnumerable<ImportItem2> items)
    {
        foreach (ProcessingContext context in items.OfType<ProcessingContext>())
        {
            // The path lookup sits outside the try, so a missing key or a vars object that is not
            // a dictionary aborts the whole ImportFiles call; the base Filter then logs the
            // exception and every item gets the default error.
            string path = ((Dictionary<string, object>)context.GetEvaluationVars())[ResourceText.GetString(1071979197)].ToString();
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                {
                    ErrorResult notFound = new ErrorResult();
                    notFound.SetMessageKey(context.GetHandle());
                    notFound.SetStatus(3);
                    notFound.SetMessage(string.Format(ResourceText.GetString(1071979213), path));
                    notFound.SetKind(ResultKind.Warning);
                    results.Add(notFound);
                    continue;
                }
                using (Stream stream = fileLock.OpenFile(path))
                {
                    string documentId, message;
                    bool imported = false;
                    if (useFileDates)
                    {
                        imported = job.ImportFile(true, Path.GetFileName(path), stream, context.GetEvaluationVars(), context.GetRecords(), info.GetFileImportDates(), out documentId, out message);
                    }
                    else
                    {
                        imported = job.ImportFile(true, Path.GetFileName(path), stream, context.GetEvaluationVars(), context.GetRecords(), null, out documentId, out message);
                    }
                    // A true return with an empty document id still counts as a failure, because
                    // there would be no key to match the server's result against.
                    if (!imported || string.IsNullOrEmpty(documentId))
                    {
                        ErrorResult failed = new ErrorResult();
                        failed.SetMessageKey(context.GetHandle());
                        failed.SetStatus(3);
                        failed.SetMessage(string.Format(ResourceText.GetString(1071977752), path, message));
                        failed.SetKind(ResultKind.Warning);
                        results.Add(failed);
                    }
                    else
                    {
                        // A repeated document id makes Add throw, and the catch below turns that
                        // into an error for this item.
                        handles.Add(documentId, context.GetHandle());
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorResult error = new ErrorResult();
                error.SetMessageKey(context.GetHandle());
                error.SetStatus(exc is FileLockedException ? 7 : 3);
                error.SetMessage(string.Format(ResourceText.GetString(1071977832), path, exc.Unwrap().Message));
                error.SetKind(ResultKind.Error);
                error.SetError(exc);
                results.Add(error);
            }
        }
    }
}
