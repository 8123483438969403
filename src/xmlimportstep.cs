/*
 * Runs an XML-based import step bound to the logic view action named by the actionId setting.
 * CreateVars builds a ConflictPriorityCalculator from the referenceDirs setting as the job.
 * PrepareContext then creates the XmlExtractor from the connection, the view actions and the job's
 * file lock, so ImportEntities depends on PrepareContext having run first. For each entry,
 * ImportEntities extracts entity collections from the entry's file and merges the files it
 * references into the calculator's dependency map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Connection;
using MelnoTec.ERP.Util;
using MelnoTec.ERP.Util.XmlImporter;

internal class XmlImportStep : ImportHandlerBase
{
    private bool addSessionFiles;
    private XmlExtractor xmlExtractor;
    private string actionId;

    public XmlImportStep(string actionName, IConfig config) : base(actionName, config, Properties.Resources.BackgroundFileImport)
    {
        // A missing or blank actionId throws before any field is set, because FindViewAction can
        // match nothing without it.
        string actionIdStr = config.GetStringSetting("actionId");
        if (string.IsNullOrWhiteSpace(actionIdStr))
        {
            throw new Exception(Properties.Resources.BackgroundFileImportMissingActionIDException);
        }
        SetActionId(actionIdStr);
        this.addSessionFiles = config is not null ? config.GetBoolSetting("addSessionFiles", false) : false;
    }

    protected override IImportJob CreateVars(EvaluationVars nestedContextVars)
    {
        var referenceDirsEval = new ConflictPriorityCalculator();

        referenceDirsEval.SetLabel(Config.GetStringSetting("referenceDirs"));
        ConflictPriorityCalculator refDirectories = referenceDirsEval;

        if (!refDirectories.Configure(Config, nestedContextVars))
        {
            return null;
        }
        else
        {
            return refDirectories;
        }
    }

    protected string GetActionName()
    {
        return actionId;
    }

    private void SetActionId(string strParam)
    {
        actionId = strParam;
    }

    /// <summary>
    /// Picks the first view action of logic type whose name equals actionId by exact ordinal
    /// comparison and whose parameter is Main. It returns null when the manager has no actions or
    /// none match.
    /// </summary>
    public ERPViewAction FindViewAction()
    {
        ERPViewAction[] actions = Singleton<ConnectionManager, ConnectionManager>.Instance.GetViewActions();
        if (actions is null)
        {
            return null;
        }

        return actions.FirstOrDefault(a => a.ActionType == ERPActionType.Logic
                                        && string.Equals(a.ActionName, this.GetActionName())
                                        && string.Equals(a.ActionParameter, "Main"));
    }

    protected XmlExtractor GetXmlExtractor()
    {
        return xmlExtractor;
    }

    public override (int result, IFilterPipeline pipeline) PrepareContext(IImportJob job, EvaluationVars vars)
    {
        (int result, IFilterPipeline pipeline) = base.PrepareContext(job, vars);

        // The extractor is rebuilt on each call and reads ERPConnection through a delegate, so it
        // gets the connection current when it uses it.
        this.xmlExtractor = new XmlExtractor(
            () => this.ERPConnection,
            Singleton<ConnectionManager, ConnectionManager>.Instance.GetViewActions(),
            job.GetFileLock()
        );

        return (result, pipeline);
    }

    protected override ResXImportEntityCollection[] ImportEntities(ExpressionEntry entry)
    {
        ERPViewAction actionViewAction = FindViewAction();
        if (actionViewAction is null)
        {
            throw new Exception(string.Format(Properties.Resources.ERPDataViewLogicViewActionNotFoundException, GetActionName()));
        }

        ResXImportEntityCollection[] resXImportEntityCollections = GetXmlExtractor().GetXmlImportEntities(entry.GetLabel(), false, actionViewAction, out IEnumerable<ReferencedFileData> referencedFileData, this.addSessionFiles).Values.ToArray();

        // References are recorded before the checks below, so dependencies are kept even when a
        // read error or an empty result then throws.
        RecordReferencedFiles(entry.GetContext(), referencedFileData);

        if (referencedFileData is not null)
        {
            // A single referenced file with a read error fails the whole entry as locked.
            if (referencedFileData.Any(c => c.HasReadError))
            {
                throw new FileLockedException(Properties.Resources.ERPDataLogicLockedFilesException);
            }
        }

        if (resXImportEntityCollections is null || !resXImportEntityCollections.Any())
        {
            throw new Exception(Properties.Resources.ERPDataLogicFilesNotFoundException);
        }

        return resXImportEntityCollections;
    }

    protected void RecordReferencedFiles(IImportJob job, IEnumerable<ReferencedFileData> referencedFileDatas)
    {
        if (referencedFileDatas is null || !referencedFileDatas.Any())
        {
            return;
        }

        //transfer references from XML Extractor into the dependencies
        if (job is ConflictPriorityCalculator calculator)
        {
            // Jobs that are not a ConflictPriorityCalculator get no dependencies recorded.
            foreach (var referencedFileData in referencedFileDatas)
            {
                if (!calculator.GetDependencies().ContainsKey(referencedFileData.File))
                {
                    // Seeds an empty array so the merge below can read the key.
                    calculator.GetDependencies()[referencedFileData.File] = new string[] { };
                }

                List<string> referencedFiles = new List<string>(calculator.GetDependencies()[referencedFileData.File]);
                // Self-references are dropped and Distinct removes duplicates; for example,
                // existing [b] plus references a, b and c for file a gives [b, c].
                referencedFiles.AddRange(referencedFileData.References.Where(r => r != referencedFileData.File));
                calculator.GetDependencies()[referencedFileData.File] = referencedFiles.Distinct().ToArray();
            }
        }
    }
}
