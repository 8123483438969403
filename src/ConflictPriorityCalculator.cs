using MelnoTec.Common;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Archiviert Dateien, verschiebt abhängige Dateien mit
/// und erhöht den Ergebniscode, wenn diese nicht verschoben werden können
/// </summary>
internal sealed class ConflictPriorityCalculator : FileArchiver
{
    /// <summary>
    /// Bezeichnung, die als Muster verwendet wird
    /// </summary>
    string label;

    /// <summary>
    /// Abhängige Dateien je Datei
    /// </summary>
    IDictionary<string, string[]> dependencies = new Dictionary<string, string[]>();

    public ConflictPriorityCalculator()
    {
    }

    internal IDictionary<string, string[]> GetDependencies()
    {
        return dependencies;
    }

    internal void SetDependencies(IDictionary<string, string[]> value)
    {
        dependencies = value;
    }

    protected override bool ValidatePattern(IConfig config)
    {
        // An empty or whitespace label falls back to a built-in pattern.
        if (string.IsNullOrWhiteSpace(GetLabel()))
        {
            pattern = ResourceText.GetString(1071973597);
        }
        else
        {
            pattern = GetLabel();
        }
        grouper = new VariableGroupProcessor();
        return true;
    }

    public string GetLabel()
    {
        return label;
    }

    public void SetLabel(string value)
    {
        label = value;
    }

    /// <summary>
    /// Archiviert die Dateien und verschiebt deren abhängige Dateien
    /// </summary>
    /// <param name="results">Verarbeitungsergebnisse</param>
    /// <returns>Fehlercode</returns>
    public override int HandleFailures(IEnumerable<IFailureInfo> results)
    {
        // The results are materialised before the base call because the sequence is enumerated
        // again below.
        int result = base.HandleFailures(results.ToArray());
        var dependencyMap = GetDependencies();
        if (dependencyMap == null || !dependencyMap.Any())
        {
            return result;
        }

        var handled = new List<string>();
        // Failed entries are handled first: a dependency shared with a successful entry is moved
        // according to the failure and then skipped for the success.
        var notMovedAfterFailure = MoveDependencies(results.Where(r => r.GetErrorCode() != 0), handled);
        var notMovedAfterSuccess = MoveDependencies(results.Where(r => r.GetErrorCode() == 0), handled);

        if (notMovedAfterFailure.Any())
        {
            // Dependencies left behind after a failure raise the code to at least 6, those after
            // success to at least 5; a higher base code is kept.
            return Math.Max(result, 6);
        }
        if (notMovedAfterSuccess.Any())
        {
            return Math.Max(result, 5);
        }
        return result;
    }

    /// <summary>
    /// Verschiebt die abhängigen Dateien der Einträge, die noch nicht behandelt wurden
    /// </summary>
    /// <param name="items">Verarbeitungsergebnisse</param>
    /// <param name="handled">Bereits behandelte Dateien</param>
    /// <returns>Dateien, die nicht verschoben werden konnten</returns>
    List<string> MoveDependencies(IEnumerable<IFailureInfo> items, List<string> handled)
    {
        var notMoved = new List<string>();
        foreach (var item in items)
        {
            // Each handle is assumed to be an ArchiveEntry; any other handle causes a
            // NullReferenceException here.
            string path = (item.GetHandle() as FileArchiver.ArchiveEntry).GetPath();
            if (!GetDependencies().ContainsKey(path))
            {
                continue;
            }
            foreach (string dependency in GetDependencies()[path])
            {
                if (handled.Contains(dependency))
                {
                    continue;
                }
                // The error code of the owning entry picks the target, so a dependency follows its
                // main file.
                if (!MoveToTarget(dependency, item.GetErrorCode()))
                {
                    notMoved.Add(dependency);
                }
                // Recorded even when the move failed, so no second attempt is made for another
                // entry.
                handled.Add(dependency);
            }
        }
        return notMoved;
    }
}
