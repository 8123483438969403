/*
 * Holds per-item state that import steps pass between them. ProcessingContext carries a target
 * archive item, its name/value records and evaluation variables. MailContext carries a target,
 * variables and a parsed MIME message. Both are plain holders whose fields stay null until their
 * setters are called.
 */
using System.Collections.Generic;
using MelnoTec.Common.Expression;
using MimeKit;

internal sealed class ProcessingContext : IEvaluableHandle, ImportItem2, IDocumentHandleProvider
{
    private ArchiveItemBase target;
    private IList<NameValuePair> items;
    private EvaluationVars variables;

    public ProcessingContext()
    {
    }

    public ArchiveItemBase GetHandle()
    {
        return target;
    }

    public void SetTarget(ArchiveItemBase value)
    {
        target = value;
    }

    /// <summary>
    /// Returns the same list object that was given to SetItems, so any change to it is seen by
    /// every holder of the context.
    /// </summary>
    public IList<NameValuePair> GetRecords()
    {
        return items;
    }

    public void SetItems(IList<NameValuePair> value)
    {
        items = value;
    }

    public EvaluationVars GetEvaluationVars()
    {
        return variables;
    }

    public void SetVariables(EvaluationVars value)
    {
        variables = value;
    }
}

internal sealed class MailContext : IEvaluationProvider, IDocumentHandleProvider
{
    private ArchiveItemBase target;
    private EvaluationVars variables;
    private MimeMessage message;

    public MailContext()
    {
    }

    public ArchiveItemBase GetHandle()
    {
        return target;
    }

    public void SetTarget(ArchiveItemBase value)
    {
        target = value;
    }

    public EvaluationVars GetEvaluationVars()
    {
        return variables;
    }

    public void SetVariables(EvaluationVars value)
    {
        variables = value;
    }

    public MimeMessage Message()
    {
        return message;
    }

    public void SetMessage(MimeMessage value)
    {
        message = value;
    }
}
