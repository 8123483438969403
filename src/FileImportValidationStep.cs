/*
 * Imports the file named in each processing context's variables and turns every outcome into an
 * ErrorResult keyed by that context's handle. TryApplySection sets up the base section first and
 * then the importer settings. Filter then runs ImportEntry once per ProcessingContext, handing
 * each import the file lock given to the constructor. Status 0 marks success, 7 a
 * FileLockedException, and 3 every other failure or exception.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Importiert die Dateien der Verarbeitungseinträge und liefert je Eintrag ein Ergebnis
/// </summary>
internal sealed class FileImportValidationStep : EntryNameProviderBase
{
    /// <summary>
    /// Sperre für die zu importierenden Dateien
    /// </summary>
    readonly IFileLock fileLock;

    /// <summary>
    /// Importiert die einzelnen Dateien
    /// </summary>
    readonly FileImporter importer = new FileImporter();

    internal FileImportValidationStep(IFileLock fileLock)
    {
        this.fileLock = fileLock;
    }

    public override bool TryApplySection(IConfig config, EvaluationVars vars)
    {
        if (!base.TryApplySection(config, vars))
        {
            return false;
        }
        // Importer settings load only after the base section applies, and the step is usable only
        // when both succeed.
        return importer.LoadSettings(config, vars);
    }

    /// <summary>
    /// Importiert die Dateien aller Verarbeitungseinträge
    /// </summary>
    /// <param name="items">Verarbeitungseinträge</param>
    /// <returns>Ergebnisse je Eintrag</returns>
    public override IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> items)
    {
        var results = new List<IFailureInfo>();
        try
        {
            // Items that are not ProcessingContext are skipped and produce no result.
            foreach (var context in items.OfType<ProcessingContext>())
            {
                results.Add(ImportEntry(context));
            }
        }
        catch (Exception ex)
        {
            // An exception escaping ImportEntry ends the loop, but the results gathered so far are
            // still returned.
            Logging.WriteException(ex);
        }
        return results;
    }

    /// <summary>
    /// Importiert die Datei eines Verarbeitungseintrags
    /// </summary>
    /// <param name="context">Verarbeitungseintrag</param>
    /// <returns>Ergebnis des Imports</returns>
    IFailureInfo ImportEntry(ProcessingContext context)
    {
        // This lookup sits outside the try, so a failure here is caught in Filter and stops the
        // remaining items.
        string fileName = context.GetEvaluationVars()[ResourceText.GetString(1071979197)].ToString();
        try
        {
            if (!File.Exists(fileName))
            {
                // A missing file fails with status 3 before the importer is called.
                return CreateResult(context, 3, string.Format(ResourceText.GetString(1071979213), fileName), ResultKind.Failure);
            }
            if (importer.ImportFile(fileName, context.GetEvaluationVars(), context.GetRecords(), fileLock))
            {
                return CreateResult(context, 0, string.Format(ResourceText.GetString(1071977898), fileName), ResultKind.Success);
            }
            return CreateResult(context, 3, string.Format(ResourceText.GetString(1071977942), fileName), ResultKind.Failure);
        }
        catch (Exception ex)
        {
            // A FileLockedException gets status 7 and every other exception gets 3, and the
            // message uses the unwrapped exception's text.
            var result = CreateResult(context, ex is FileLockedException ? 7 : 3,
                string.Format(ResourceText.GetString(1071977832), fileName, ex.Unwrap().Message), ResultKind.Error);
            result.SetError(ex);
            return result;
        }
    }

    /// <summary>
    /// Erstellt ein Ergebnis für einen Verarbeitungseintrag
    /// </summary>
    static ErrorResult CreateResult(ProcessingContext context, int status, string message, ResultKind kind)
    {
        var result = new ErrorResult();
        result.SetMessageKey(context.GetHandle());
        result.SetStatus(status);
        result.SetMessage(message);
        result.SetKind(kind);
        return result;
    }
}
