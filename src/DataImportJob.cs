/*
 * Pipeline step that sends each import item's fields and rows to the current ERP connection and
 * records one result per item. A success becomes an information result with status 0, and any
 * exception becomes a warning with status 3. Processing always continues with the next item.
 * IsApplicable accepts every configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.ERP.Util;
using MelnoTec.Common.Expression;

internal sealed class DataImportJob : IFilterPipeline
{
    public DataImportJob()
    {
    }

    public bool IsApplicable(IConfig config, EvaluationVars variables)
    {
        return true;
    }

    public IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> items)
    {
        List<IFailureInfo> result = new List<IFailureInfo>();

        // OfType silently drops items that are not ImportItem, and no result is produced for them.
        foreach (ImportItem item in items.OfType<ImportItem>())
        {
            try
            {
                // Wait blocks until the import finishes. A fault therefore arrives wrapped in an
                // AggregateException, which is why the message below is taken from ex.Unwrap().
                Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentErpConnection().ImportData(
                    item.GetConfig().Name,
                    item.GetIndex(),
                    item.GetFields().Select(x => x.InternalName).ToArray(),
                    item.GetRows(),
                    null).Wait();

                // The result is keyed by the item's handle so the caller can match it to its
                // source document.
                ErrorResult success = new ErrorResult();
                success.SetMessageKey(item.GetHandle());
                success.SetStatus(0);
                success.SetMessage(string.Format(Resources.MSG_ADMINUPDATED));
                success.SetKind(ResultKind.InformationMessage);
                result.Add(success);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);

                // Status 3 with a warning kind, so a failed item is reported without aborting the
                // rest of the batch.
                ErrorResult failure = new ErrorResult();
                failure.SetMessageKey(item.GetHandle());
                failure.SetStatus(3);
                failure.SetMessage(string.Format(Resources.EXC_GETTING_DATA, ex.Unwrap().Message));
                failure.SetKind(ResultKind.WarningMessage);
                result.Add(failure);
            }
        }

        return result;
    }
}
