/*
 * Carries a path together with two EntriesResult values, a primary and a secondary one, through
 * plain getter and setter pairs; all three start null, and nothing here checks or links them.
 */
using MelnoTec.DMS.Connection.Types;

internal sealed class EntriesHolder
{
    private string path;
    private EntriesResult entries;
    private EntriesResult secondaryEntries;

    public EntriesHolder()
    {
    }

    public string GetPath()
    {
        return path;
    }

    public void SetPath(string value)
    {
        path = value;
    }

    public EntriesResult GetEntries()
    {
        return entries;
    }

    public void SetEntries(EntriesResult value)
    {
        entries = value;
    }

    public EntriesResult GetSecondaryEntries()
    {
        return secondaryEntries;
    }

    public void SetSecondaryEntries(EntriesResult value)
    {
        secondaryEntries = value;
    }
}
