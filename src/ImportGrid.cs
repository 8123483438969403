/*
 * FileNameGenerator makes file names that do not clash by adding a numeric suffix.
 * ImporterSelector connects to the DMS and, depending on whether the connection's permissions
 * include scan import, hands each call to a FileImportJob or a PdfScanImporter. PrepareContext
 * must succeed before CreateImporterForFileImportSub, because only PrepareContext creates that
 * delegate.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class FileNameGenerator {
    /// <summary>
    /// Example: 'report.pdf' with the list ['report_00_00_2.pdf'] first proposes
    /// report_00_00_2.pdf, which clashes, and returns report_00_00_3.pdf. 'scan_00_00_5.pdf' strips
    /// its suffix and starts at 6, giving scan_00_00_6.pdf. The regex accepts any two characters in
    /// the middle slots, but the output always uses 00_00.
    /// </summary>
    public static string GenerateUniqueFileName(string fileName, IEnumerable<string> additionalList) {
        Regex reg = new Regex(@"^(?<df>.*)_.._.._(?<ud>\d+)$");
        string proposal = string.Empty;

        // Search for existing pattern
        string name = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);

        int start = 2;
        Match match = reg.Match(name);
        if (match.Success) {
            // A suffix too large for int makes Convert.ToInt32 throw an OverflowException.
            start = Convert.ToInt32(match.Groups["ud"].Value);
            name = match.Groups["df"].Value;
            start++;
        }

        int count;
        // Each clash raises start and rescans the whole list, so the list's order does not matter.
        // The loop ends after a full pass with no case-insensitive match, and a null list returns
        // the first proposal.
        do {
            count = start;
            proposal = name + "_00_00_" + start.ToString() + "" + ext;
            if (additionalList != null) {
                foreach (string item in additionalList) {
                    if (proposal.Equals(item, StringComparison.CurrentCultureIgnoreCase)) {
                        start++;
                        break;
                    }
                }
            }

        } while (count != start);


        return proposal;
    }
}

internal sealed class ImporterSelector : ImportRunBase {
    #region Private Variables

    /// <summary>
    /// Importer chosen according to the permissions of the DMS connection
    /// </summary>
    private ImportRunBase m_Importer;
    #endregion Private Variables

    #region Public Methods
    public ImporterSelector(string erpAction, IConfig config) : base(erpAction, config) { }

    public override (int result, IFilterPipeline pipeline) PrepareContext(IImportJob job, EvaluationVars psiVars) {
        // Exit step 100 means the DMS connection failed. No importer is chosen, so CreateImporterForFileImportSub
        // must not run after this.
        if (!Singleton<ConnectionManager, ConnectionManager>.Instance.Connect(ConnectionManager.GetConnectionSection(Config), Constants.CFGPARAM_CONNECTION_NAME, ConnectionManager.ResolveUser(Config), false)) {
            Logging.WriteError("Connection to DMS could not be established");
            return (100, null);
        }

        ConnectionConfiguration configuration = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration;
        // A null configuration or permission list counts as not allowed.
        bool scanImportAllowed = configuration?.Permissions?.Any(x => x.Equals(DMSConnection.SCAN_IMPORT, StringComparison.InvariantCultureIgnoreCase)) ?? false;

        // The delegate is rebuilt on every call and replaces any earlier one. FileImportJob is
        // used when scan import is permitted, PdfScanImporter when it is not.
        if (scanImportAllowed) {
            m_Importer = new FileImportJob(Name(), Config);
        }
        else {
            m_Importer = new PdfScanImporter(Name(), Config);
        }
        // The delegate's result code and pipeline are returned unchanged.
        return m_Importer.PrepareContext(job, psiVars);
    }

    public override void CreateImporterForFileImportSub(IDocumentHandleProvider state, out ImportItem2 work, out IFailureInfo error) {
        m_Importer.CreateImporterForFileImportSub(state, out work, out error);
    }
    #endregion Public Methods

    #region Protected Methods
    /// <summary>
    /// Initializes a State to create evaluation variables for the import
    /// </summary>
    protected override IImportJob CreateVars(EvaluationVars psiVars) {
        DefaultImportState vi = new DefaultImportState();
        if (!vi.Configure(Config, psiVars)) {
            return null;
        }
        return vi;
    }
    #endregion Protected Methods
}
