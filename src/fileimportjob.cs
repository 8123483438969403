/*
 * Supplies the file-based import run. It builds a DefaultImportState as the job and always answers
 * PrepareContext with code 0 and a ScanImporter2 pipeline. Each collected entry whose label names
 * an existing file becomes a DocumentStreamAdapter, and a missing file becomes an error result
 * with status 3.
 */
using System.IO;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using WeldaVik;

internal sealed class FileImportJob : ImportRunBase
{
    public FileImportJob(string actionName, IConfig config) : base(actionName, config)
    {
    }

    protected override IImportJob CreateVars(EvaluationVars nestedContextVars)
    {
        DefaultImportState importState = new DefaultImportState();

        if (!importState.Configure(Config, nestedContextVars))
        {
            return null;
        }

        return importState;
    }

    public override (int result, IFilterPipeline pipeline) PrepareContext(IImportJob job, EvaluationVars vars)
    {
        return (0, new ScanImporter2());
    }

    public override void CreateImporterForFileImportSub(IDocumentHandleProvider item, out ImportItem2 importItem, out IFailureInfo failure)
    {
        importItem = null;
        failure = null;

        // Items that are not ExpressionEntry produce neither an import item nor a failure, so the
        // base run skips them without a trace.
        ExpressionEntry entry = item as ExpressionEntry;
        if (entry == null)
        {
            return;
        }

        if (File.Exists(entry.GetLabel()))
        {
            importItem = new DocumentStreamAdapter(entry);
            return;
        }

        ErrorResult error = new ErrorResult();
        error.SetMessageKey(entry.GetHandle());
        error.SetStatus(3);
        error.SetMessage(string.Format(ResourceText.GetString(1071987671), entry.GetLabel()));
        error.SetKind(ResultKind.Error);
        failure = error;
    }
}
