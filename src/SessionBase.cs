/*
 * Abstract reader session: subclasses must implement Open, Close and Dispose, and the defaults
 * describe a closed, unreadable, finished reader that has no next item.
 */
using System;

public abstract class SessionBase : IImportReader, IDisposable {
    public abstract void Open();
    public abstract void Close();
    public abstract void Dispose();

    protected SessionBase() {
    }

    public virtual bool IsEmpty() {
        return false;
    }

    public virtual bool HasNext() {
        return false;
    }

    public virtual bool CanRead() {
        return false;
    }

    public virtual bool IsOpen() {
        return false;
    }

    public virtual bool IsFinished() {
        return true;
    }
}
