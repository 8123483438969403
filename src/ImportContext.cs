/*
 * Holds the source item, the name-value records, the evaluation variables and the MIME message for
 * one email import, each set and read through a plain setter and getter pair.
 */
using MelnoTec.Common.Expression;
using MimeKit;
using System.Collections.Generic;

/// <summary>
/// Data items needed for an Email import step
/// </summary>
internal sealed class ImportContext : IEvaluableHandle, ImportItem2, IDocumentHandleProvider {
    /// <summary>
    /// GetHandle returns this field. No member checks for null, so each getter returns null until
    /// its setter has run.
    /// </summary>
    ArchiveItemBase m_Source;
    IList<NameValuePair> m_Entries;
    EvaluationVars m_Variables;
    MimeMessage m_Message;

    #region Public Methods

    public ImportContext() {
    }

    public ArchiveItemBase GetHandle() {
        return m_Source;
    }

    public void SetSource(ArchiveItemBase source) {
        m_Source = source;
    }

    public IList<NameValuePair> GetRecords() {
        return m_Entries;
    }

    public void SetEntries(IList<NameValuePair> entries) {
        m_Entries = entries;
    }

    public EvaluationVars GetEvaluationVars() {
        return m_Variables;
    }

    public void SetVariables(EvaluationVars variables) {
        m_Variables = variables;
    }

    public MimeMessage GetMessage() {
        return m_Message;
    }

    public void SetMessage(MimeMessage message) {
        m_Message = message;
    }
    #endregion Public Methods
}
