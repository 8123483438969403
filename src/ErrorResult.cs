/*
 * Carries the outcome for one mail: the creator sets the handle, status code, text, kind and an
 * optional exception, and consumers read them back through IFailureInfo. A code of 0 counts as
 * success and any other code as a failure.
 */
using System;


internal sealed class ErrorResult : IFailureInfo, IDocumentHandleProvider
{
    private ArchiveItemBase _handle;
    private int _errorCode;
    private string _message;
    private ResultKind _kind;
    private Exception _exception;

    public ErrorResult()
    {
    }

    public ArchiveItemBase GetHandle()
    {
        return _handle;
    }

    /// <summary>
    /// Stores the handle of the failed item; ProcessAttachments reads it through GetHandle to record the
    /// mail's UID.
    /// </summary>
    public void SetMessageKey(ArchiveItemBase value)
    {
        _handle = value;
    }

    public int GetErrorCode()
    {
        return _errorCode;
    }

    /// <summary>
    /// SetStatus and GetErrorCode share one field; the callers shown here use 3 for failures.
    /// </summary>
    public void SetStatus(int value)
    {
        _errorCode = value;
    }

    public string GetErrorMessage()
    {
        return _message;
    }

    public void SetMessage(string value)
    {
        _message = value;
    }

    public ResultKind GetKind()
    {
        return _kind;
    }

    public void SetKind(ResultKind value)
    {
        _kind = value;
    }

    public Exception GetException()
    {
        return _exception;
    }

    public void SetError(Exception value)
    {
        _exception = value;
    }
}
