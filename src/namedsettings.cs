/*
 * Pairs a name, which is fixed at construction because its setter is private, with a
 * string-to-string dictionary. GetValues hands that dictionary out directly, so callers fill and
 * edit it in place.
 */
using System.Collections.Generic;

internal sealed class NamedSettings
{
    private string refDirectoriesList;
    private IDictionary<string, string> verFilenamePairs = new Dictionary<string, string>();

    public NamedSettings(string refDirectoriesList)
    {
        SetName(refDirectoriesList);
    }

    internal string GetName()
    {
        return refDirectoriesList;
    }

    private void SetName(string value)
    {
        refDirectoriesList = value;
    }

    internal IDictionary<string, string> GetValues()
    {
        return verFilenamePairs;
    }
}
