/*
 * Turns an import file into a unit of import work or a failure record.
 * ImportHandlerBase.PrepareContext connects and checks eligibility. CreateImporterForFileImportSub
 * then checks that the file exists, probes its lock, asks the subclass's ImportEntities for entity
 * collections and wraps them in a ResourceGroup keyed by the entry's handle. PdfScanImporter reads
 * its collections through a PDF extractor that is created only by a successful PrepareContext, so
 * that call must come first. XmlEntityImporter builds them from an XML filter file whose path and
 * text are both expression-processed with the entry's variables.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Connection;
using MelnoTec.ERP.Util;
using MelnoTec.ERP.Util.ScanImporter;
using MelnoTec.ERP.Util.XmlImporter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

/// <summary>
/// Subclasses supply ImportEntities and may move the lock probe with RequiresFileLockCheck; a null
/// or empty result from ImportEntities becomes a status 3 failure.
/// </summary>
abstract class ImportHandlerBase : ErpTaskBase {
    protected abstract ResXImportEntityCollection[] ImportEntities(ExpressionEntry entry);

    protected ImportHandlerBase(string erpAction, IConfig config, string arsConfigPath) : base(erpAction, config, arsConfigPath) { }

    /// <summary>
    /// Returns Connect's nonzero code unchanged, 4 when the config and variables are not eligible
    /// for ResXEntityImporter, and otherwise 0 with that importer as the pipeline; the pipeline is
    /// null on every failure.
    /// </summary>
    public override (int result, IFilterPipeline pipeline) PrepareContext(IImportJob job, EvaluationVars psiVars) {
        int next = Connect();
        if (next != 0) {
            return (next, null);
        }

        ResXEntityImporter importer = new ResXEntityImporter();
        if (!importer.IsEligible(Config, psiVars)) {
            return (4, null);
        }

        return (0, importer);
    }

    /// <summary>
    /// At most one of work and error is set, and both stay null when the state is not an
    /// ExpressionEntry; every failure is a FatalPause keyed by the entry's handle.
    /// </summary>
    public override void CreateImporterForFileImportSub(IDocumentHandleProvider currentState, out ImportItem2 work, out IFailureInfo error) {
        work = null;
        error = null;

        if (!(currentState is ExpressionEntry entry)) return;

        Logging.WriteInfo("Processing file {0}", entry.GetLabel());
        if (File.Exists(entry.GetLabel())) {
            try {
                // Check if file is already locked. No reason to wait if that is the case
                if (RequiresFileLockCheck()) {
                    using (entry.GetContext().GetFileLock().OpenFile(entry.GetLabel())) { }
                }

                // Exceptions from here, such as XmlEntityImporter's missing action or empty filter
                // errors, are caught below and reported with status 3.
                ResXImportEntityCollection[] importEntities = ImportEntities(entry);

                // Check again if file is still locked
                if (!RequiresFileLockCheck()) {
                    using (entry.GetContext().GetFileLock().OpenFile(entry.GetLabel())) { }
                }

                // Example: XmlEntityImporter returning null for a missing filter file ends up in
                // the else branch as a 'No valid data' failure with status 3.
                if (importEntities != null && importEntities.Any()) {
                    ResourceGroup au = new ResourceGroup();
                    au.SetKey(entry.GetHandle());
                    au.SetEntityCollections(importEntities);

                    work = au;
                }
                else {
                    ErrorResult failure = new ErrorResult();
                    failure.SetMessageKey(entry.GetHandle());
                    failure.SetStatus(3);
                    failure.SetMessage(string.Format("No valid data to create found in file {0}", entry.GetLabel()));
                    failure.SetKind(ResultKind.FatalPause);
                    error = failure;
                }
            }
            catch (Exception ex) {
                ErrorResult failure = new ErrorResult();
                failure.SetMessageKey(entry.GetHandle());
                // Status 7 marks a lock failure and 3 any other error; the message uses
                // ex.Unwrap()'s text while SetError keeps ex itself.
                failure.SetStatus(ex is FileLockedException ? 7 : 3);
                failure.SetMessage(string.Format("Failed to read import file '{0}' : {1}", entry.GetLabel(), ex.Unwrap().Message));
                failure.SetKind(ResultKind.FatalPause);
                failure.SetError(ex);
                error = failure;
            }
        }
        else {
            ErrorResult failure = new ErrorResult();
            failure.SetMessageKey(entry.GetHandle());
            failure.SetStatus(3);
            failure.SetMessage(string.Format("Import File '{0}' not found", entry.GetLabel()));
            failure.SetKind(ResultKind.FatalPause);
            error = failure;
        }
    }

    /// <summary>
    /// The default of true puts the lock probe before ImportEntities; PdfScanImporter returns
    /// false.
    /// </summary>
    protected virtual bool RequiresFileLockCheck() { return true; }
}

// Extractor-based
sealed class PdfScanImporter : ImportHandlerBase, IPDFExtractor {
    /// <summary>
    /// Set only when the base PrepareContext returns 0; ImportEntities dereferences it, so it is
    /// null until then.
    /// </summary>
    PDFExtractor m_Pdfe;

    public PdfScanImporter(string erpAction, IConfig config) : base(erpAction, config, Constants.CFGPARAM_CONNECTION_NAME) { }

    /// <summary>
    /// Looks first for a PictureGridPage view action named 'Postschranke', then for one named
    /// 'LocalScan'; yields null when neither exists or no actions are returned.
    /// </summary>
    public ERPViewAction ViewAction {
        get {
            return (Singleton<ConnectionManager, ConnectionManager>.Instance.GetViewActions()?
                .FirstOrDefault(x => string.Equals(x.ActionName, "Postschranke")
                    && x.ActionType == ERPActionType.PictureGridPage)
                ?? Singleton<ConnectionManager, ConnectionManager>.Instance.GetViewActions()?
                .FirstOrDefault(x => string.Equals(x.ActionName, "LocalScan")
                    && x.ActionType == ERPActionType.PictureGridPage));
        }
    }

    /// <summary>
    /// Returns null when DefaultImportState rejects the config and variables.
    /// </summary>
    protected override IImportJob CreateVars(EvaluationVars psiVars) {
        DefaultImportState vi = new DefaultImportState();
        if (!vi.Configure(Config, psiVars)) {
            return null;
        }
        return vi;
    }

    /// <summary>
    /// Reads the scan infos for the file and builds one collection from them, so the array always
    /// has exactly one element and the base never reports 'No valid data' for a PDF.
    /// </summary>
    protected override ResXImportEntityCollection[] ImportEntities(ExpressionEntry entry) {
        List<ScanImportInfo> infos = m_Pdfe.GetScanImportInfos(entry.GetLabel());
        return new[] { m_Pdfe.GetScanImportEntities(entry.GetLabel(), infos) };
    }

    public override (int result, IFilterPipeline pipeline) PrepareContext(IImportJob job, EvaluationVars psiVars) {
        var ss = base.PrepareContext(job, psiVars);
        if (ss.result == 0) {
            m_Pdfe = new PDFExtractor(this);
        }
        return ss;
    }

    /// <summary>
    /// Moves the lock probe to after extraction.
    /// </summary>
    protected override bool RequiresFileLockCheck() { return false; }
}

// Entities-Based
sealed class XmlEntityImporter : XmlImportStep {
    public XmlEntityImporter(string erpAction, IConfig config)
        : base(erpAction, config) { }

    /// <summary>
    /// Errors before deserialization return null, which the base reports as no valid data; errors
    /// from deserialization onward throw, and the base reports the exception text.
    /// </summary>
    protected override ResXImportEntityCollection[] ImportEntities(ExpressionEntry entry) {
        ERPViewAction imac = FindViewAction();
        if (imac == null) {
            throw new Exception(string.Format("Import action '{0}' not found", GetActionName()));
        }

        string filter = Config.GetStringSetting(Constants.CFGPARAM_XMLIMPORT_FILTER);
        try {
            // The configured filter setting is itself an expression: it is resolved with the
            // entry's variables and then made absolute, and any error is logged and yields null.
            filter = Path.GetFullPath(ExpressionProcessing.Process(filter, entry.GetEvaluationVars()));
        }
        catch (Exception ex) {
            Logging.WriteError(@"Error while extracing Filterpath", ex);
            return null;
        }

        if (!File.Exists(filter)) {
            Logging.WriteError(@"Filter file '" + filter + @"' not found!");
            return null;
        }

        string xml = File.ReadAllText(filter);
        if (!string.IsNullOrEmpty(xml)) {
            // The whole filter text is expression-processed before parsing, so variables can
            // change the XML itself; an empty file skips this step and goes straight to the
            // deserializer.
            xml = ExpressionProcessing.Process(xml, entry.GetEvaluationVars());
        }

        XmlImportRoot importFilter = null;
        using (TextReader sr = new StringReader(xml)) {
            XmlSerializer xmls = new XmlSerializer(typeof(XmlImportRoot));
            importFilter = xmls.Deserialize(sr) as XmlImportRoot;
            if (importFilter == null) {
                throw new Exception(tr._(@"Error while deserializing import filter configuration"));
            }

            // A filter that parses but declares no entity types is rejected.
            if (importFilter.Entities == null || importFilter.Entities.Length == 0) {
                throw new Exception(tr._(@"Import filter configuration does not contain any entity types!"));
            }
        }

        // Only the dictionary's values are kept; its keys are dropped.
        var result = GetXmlExtractor().GetXmlImportEntities(importFilter, entry.GetLabel(), false, imac, out var xmlImportReferencedFiles)
            .Values.ToArray();
        // Referenced files are recorded before the empty-result check, so they are registered even
        // when the next line throws.
        RecordReferencedFiles(entry.GetContext(), xmlImportReferencedFiles);

        if (result == null || !result.Any()) {
            throw new Exception("No import entities found!");
        }
        return result;
    }
}

/// <summary>
/// Import state that always watches PDF files (the regex ^.*\.pdf$) and groups files with VariableGroupProcessor, whatever
/// the configuration says.
/// </summary>
sealed class DefaultImportState : FileArchiver {
    protected override bool ValidatePattern(IConfig config) {
        pattern = @"^.*\.pdf$";
        grouper = new VariableGroupProcessor();
        return true;
    }
}
