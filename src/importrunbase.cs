/*
 * Drives a whole import run as a template in which subclasses supply the job, the filter pipeline
 * and the per-item conversion, and ComputeSeconds calls them in a fixed order. The job is built
 * once and then asked repeatedly for items, while the pipeline is created lazily on the first item
 * and reused afterwards. Each pass converts items, filters them, hands all failures to the job and
 * keeps the highest code returned. Whenever a job was created, it is executed in the finally
 * block.
 */
using System;
using System.Collections.Generic;
using MelnoTec.Common;
using MelnoTec.Common.Expression;

internal abstract class ImportRunBase : RunSchedule
{
    public ImportRunBase(string actionName, IConfig config) : base(actionName, config)
    {
    }

    /// <summary>
    /// Throws when PathToDocument is missing or empty, and the Uri constructor throws for strings
    /// it cannot parse, such as relative paths. For example, C:\data\doc.xml parses as a file URI
    /// and gives true.
    /// </summary>
    protected static bool IsFileUri(IConfig config)
    {
        var section = config.GetSection("ConnectionAndLogin");

        if (!section.HasSetting("PathToDocument"))
        {
            throw new Exception("PathToDocument is missing in the config file");
        }

        var pathValue = section.GetStringSetting("PathToDocument", string.Empty);

        if (string.IsNullOrEmpty(pathValue))
        {
            throw new Exception("PathToDocument is missing in the config file");
        }

        Uri pathUri = new Uri(pathValue);

        return pathUri.IsFile;
    }

    /// <summary>
    /// Exit codes: 0 success, 1 exception, 2 no importer ever returned, 4 no job configured, 100 no
    /// filter pipeline, else the PrepareContext code or the highest HandleFailures code.
    /// </summary>
    internal override int ComputeSeconds()
    {
        int exitCode = 0;

        int exitCodeTmp;
        IFilterPipeline filesPack = null;

        // The same vars object, preset with FileListMajorVersion set to this action's name, goes
        // to every CollectItems call and to PrepareContext.
        EvaluationVars eContextVars = new EvaluationVars();
        HelperExtensions.SetVar(eContextVars, "FileListMajorVersion", Name());

        IImportJob context = null;

        try
        {
            context = CreateVars(eContextVars);

            if (context == null)
            {
                return 4;
            }

            List<ImportItem2> results = new List<ImportItem2>();
            List<IFailureInfo> subImports = new List<IFailureInfo>();

            bool xmlImportSuccess;

            bool anyXmlImporterReturned = false;

            // Repeats while a pass yielded any importer; CollectItems must eventually return
            // none or the loop never ends.
            do
            {
                xmlImportSuccess = false;

                subImports.Clear();
                results.Clear();

                foreach (IDocumentHandleProvider importer in context.CollectItems(eContextVars))
                {
                    anyXmlImporterReturned = true;

                    // Because this is checked per item, only the first importer ever seen sets up
                    // the pipeline and copies the vars; later importers and later passes reuse
                    // that pipeline.
                    if (filesPack == null)
                    {
                        (exitCodeTmp, filesPack) = PrepareContext(context, eContextVars);

                        if (exitCodeTmp != 0)
                        {
                            return exitCodeTmp;
                        }

                        if (filesPack == null)
                        {
                            return 100;
                        }

                        // an evaluation provider takes over the vars for later use
                        if (importer is IEvaluationProvider provider)
                        {
                            // Only keys the provider lacks are copied, so the provider's own
                            // values win on a clash.
                            foreach (var kvp in eContextVars)
                            {
                                if (!provider.GetEvaluationVars().ContainsKey(kvp.Key))
                                {
                                    HelperExtensions.SetVar(provider.GetEvaluationVars(), kvp.Key, kvp.Value);
                                }
                            }
                        }
                    }

                    xmlImportSuccess = true;

                    CreateImporterForFileImportSub(importer, out ImportItem2 importItem, out IFailureInfo failure);

                    if (failure is not null)
                    {
                        subImports.Add(failure);
                    }
                    else if (importItem is not null)
                    {
                        results.Add(importItem);
                    }
                }

                if (results.Count > 0)
                {
                    // Filter failures join the per-item failures so HandleFailures sees both.
                    subImports.AddRange(filesPack.Filter(results));
                }

                // Max keeps the worst code across passes; for example, passes returning 0, 3 and 1
                // end with 3.
                exitCode = Math.Max(exitCode, context.HandleFailures(subImports));
            } while (xmlImportSuccess);

            if (!anyXmlImporterReturned)
            {
                exitCode = Math.Max(exitCode, 2);
            }

            return exitCode;
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
            return 1;
        }
        finally
        {
            // Execute runs even after early returns or exceptions, and any exception it throws is
            // swallowed so that the exit code already chosen stands.
            try
            {
                if (context is not null)
                {
                    context.Execute();
                }
            }
            catch { }
        }
    }

    protected abstract IImportJob CreateVars(EvaluationVars nestedContextVars);

    public abstract (int result, IFilterPipeline pipeline) PrepareContext(IImportJob job, EvaluationVars vars);

    public abstract void CreateImporterForFileImportSub(IDocumentHandleProvider item, out ImportItem2 importItem, out IFailureInfo failure);
}
