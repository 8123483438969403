/*
 * Supplies the names of the connection manager's root file-system entries and applies an optional
 * general setting to expression variables, leaving import filtering to subclasses. The type is
 * both a name source and a filter pipeline, so one instance can report which entries exist and
 * then filter the import items.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection.Types;
using System.Collections;
using System.Collections.Generic;
using WeldaVik;

internal abstract class EntryNameProviderBase : INameSource, IFilterPipeline
{
    public IEnumerable<string> GetNames()
    {
        // The root entries are fetched lazily, when enumeration starts, and fetched again for
        // every new enumeration of the result.
        FileSystemEntry[] array = Singleton<ConnectionManager, ConnectionManager>.Instance.GetRootEntries();
        for (int i = 0; i < array.Length; i++)
        {
            FileSystemEntry fileSystemEntry = array[i];
            yield return fileSystemEntry.Name;
        }
        yield break;
    }

    /// <summary>
    /// Subclasses decide which import items fail and report them as failure entries.
    /// </summary>
    public abstract IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> param);

    public virtual bool TryApplySection(IConfig config, EvaluationVars exp)
    {
        bool result;
        if (config.HasSection("DRC_GENERAL"))
        {
            IConfig section = config.GetSection("DRC_GENERAL");
            bool found = false;
            string text = ConfigExtensions.GetSettingOrDefault(section, ResourceText.GetString(1071984022), string.Empty, out found);
            // The variable is set only when the setting exists, so any earlier value is kept
            // otherwise; the method reports success whether or not the section is present.
            if (found)
            {
                HelperExtensions.SetVar(exp, ResourceText.GetString(1071984022), text);
            }
            result = true;
        }
        else
        {
            result = true;
        }
        return result;
    }
}
