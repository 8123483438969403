/*
 * Runs a DMS scan import for each DocumentStreamAdapter item and records every outcome as one
 * ErrorResult keyed by the item's handle. Each item's stream goes to ScanImport on the current DMS
 * connection; task output and progress are forwarded to the log, and the call blocks until the
 * task finishes before the stream is closed. Success gets the Delete kind, a locked file gets the
 * Try kind, and any other exception marks the item Fail.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.ERP.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WeldaVik
{
  internal sealed class ScanImporter2 : IFilterPipeline
  {
    public IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> runtimeParameter)
    {
      List<IFailureInfo> result = new List<IFailureInfo>();
      // Items of any other type are skipped and get no result entry.
      foreach (DocumentStreamAdapter param in runtimeParameter.OfType<DocumentStreamAdapter>())
      {
        try
        {
          Logging.WriteInfo("DMS-Import wird gestartet für: {0}", param.GetSource().GetLabel());
          using (Stream fileStream = param.OpenStream())
          {
            BackgroundTask<MelnoTec.DMS.Connection.Types.ScanImportResult> task = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().ScanImport(fileStream, null);
            task.Output += (object sender, MelnoTec.DMS.Connection.BackgroundOutputEventArgs output) =>
            {
              // Output lines are logged as errors or as info according to their Error flag.
              if (output.Error)
                Logging.WriteError(output.Message);
              else
                Logging.WriteInfo(output.Message);
            };

            task.Progress += (object sender, BackgroundProgressEventArgs progress) =>
            {
              string message = progress.Status;
              string type;
              // A type parameter, when present, is appended to the status, e.g. status Reading
              // with type pdf logs Reading: pdf.
              if (progress.Parameters?.TryGetValue("type", out type) ?? false)
              {
                message += ": " + type;
              }
              Logging.WriteDebug(message);
            };
            // Waiting here makes items import one after another, with the stream kept open until
            // the import ends.
            task.Task.Wait();
          }

          ErrorResult success = new ErrorResult();
          success.SetMessageKey(param.GetHandle());
          success.SetStatus(0);
          success.SetMessage(string.Format("Import wurde erfolgreich abgeschlossen"));
          // Status 0 with the Delete kind marks the item as done.
          success.SetKind(ResultKind.Delete);
          result.Add(success);
        }
        catch (FileLockedException e)
        {
          ErrorResult locked = new ErrorResult();
          locked.SetMessageKey(param.GetHandle());
          locked.SetStatus(e != null ? 7 : 3); // "FIle locked", else "Job Error"
          locked.SetMessage(string.Format("DMS-Import fehlgeschlagen für: {0}, Fehler: {1}", param.GetSource().GetLabel(), e.Unwrap().Message));
          // The Try kind keeps the item for another attempt, and the exception is attached to the
          // result.
          locked.SetKind(ResultKind.Try);
          locked.SetError(e);
          result.Add(locked);
        }
        catch (Exception e)
        {
          Logging.WriteException(e);
          ErrorResult failed = new ErrorResult();
          failed.SetMessageKey(param.GetHandle());
          failed.SetStatus(3); // Job Error
          failed.SetMessage(string.Format("Fehler beim DMS-Import: {0}", e.Unwrap().Message));
          failed.SetKind(ResultKind.Fail);
          result.Add(failed);
        }
      }
      return result;
    }
  }
}
