/*
 * Wraps one expression entry as an import item, exposing its definition and source name, and
 * delegates the handle and the content stream to that entry.
 */
using System.IO;

using MelnoTec.BAF.Connection;


internal sealed class ImportSource : ImportItem2, IDocumentHandleProvider
{
    private readonly ExpressionEntry _entry;
    private readonly ImportDefinition _definition;
    private readonly string _sourceName;

    public ImportSource(ImportDefinition definition, ExpressionEntry entry, string sourceName)
    {
        _entry = entry;
        _sourceName = sourceName;
        _definition = definition;
    }

    public ExpressionEntry GetSession()
    {
        return _entry;
    }

    public ImportDefinition GetDefinition()
    {
        return _definition;
    }

    public string GetSourceName()
    {
        return _sourceName;
    }

    public ArchiveItemBase GetHandle()
    {
        return GetSession().GetHandle();
    }

    public Stream OpenStream()
    {
        // Opens the file named by the entry's label through its context's file lock; the caller
        // owns the returned stream and must dispose it.
        return GetSession().GetContext().GetFileLock().OpenFile(GetSession().GetLabel());
    }
}
