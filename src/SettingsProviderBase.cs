/*
 * Prepares an import run by loading named patterns from configuration, building a filter pipeline
 * through a subclass, and checking that the pipeline's reported names cover every loaded pattern
 * name. PrepareContext drives this sequence and returns a status code with the pipeline: 4 with no
 * pipeline marks a failed load or a missing name, and a non-zero code from the subclass is passed
 * through unchanged. The entry list is rebuilt on each call, and the pipeline must also be a name
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelnoTec.Common;
using MelnoTec.Common.Expression;

abstract class SettingsProviderBase : ImportRunBase
{
    /// <summary>
    /// Name and pattern pairs rebuilt by LoadEntries, readable by subclasses once PrepareContext
    /// has loaded them.
    /// </summary>
    protected List<NameValuePair> entries = new List<NameValuePair>();
    private string connectionTarget;

    public SettingsProviderBase(string param, IConfig config, string connectionTarget) : base(param, config)
    {
        this.connectionTarget = connectionTarget;
    }

    /// <summary>
    /// Connects the shared connection manager to this run's target using the config's connection
    /// section and user; a failed connect throws.
    /// </summary>
    protected void CheckSetting(bool param)
    {
        if (!Singleton<ConnectionManager, ConnectionManager>.Instance.Connect(ConnectionManager.GetConnectionSection(Config), this.connectionTarget, ConnectionManager.ResolveUser(Config), param))
        {
            throw new Exception(ResourceText.GetString(1071973524));
        }
    }

    protected abstract ValueTuple<int, IFilterPipeline> CreatePipeline(IImportJob param, EvaluationVars exp);

    public override ValueTuple<int, IFilterPipeline> PrepareContext(IImportJob param, EvaluationVars exp)
    {
        ValueTuple<int, IFilterPipeline> result;
        try
        {
            // A configuration error while loading entries is logged and turned into status 4
            // rather than propagated.
            this.LoadEntries("MelveVo_ImportExport", Config);
        }
        catch (Exception ex)
        {
            Logging.WriteError(ResourceText.GetString(1072004101), ex);
            result = new ValueTuple<int, IFilterPipeline>(4, null);
            return result;
        }
        result = this.CreatePipeline(param, exp);
        if (result.Item1 != 0)
        {
            return result;
        }
        List<string> list = new List<string>();
        // The pipeline is cast to INameSource, so CreatePipeline must return a pipeline that
        // implements both interfaces whenever it reports status 0.
        foreach (string item in ((INameSource)result.Item2).GetNames())
        {
            list.Add(item);
        }
        if (!this.AllEntriesPresent(list))
        {
            result = new ValueTuple<int, IFilterPipeline>(4, null);
        }
        return result;
    }

    /// <summary>
    /// Reads the list from the main config and, for a merged config, also from the sub config. Each
    /// item needs a Name and exactly one of Pattern or Regex, and a Regex is turned into a pattern
    /// through a format string.
    /// </summary>
    private void LoadEntries(string section, IConfig config)
    {
        this.entries.Clear();
        IConfig mainConfig = config;
        IConfig subConfig = null;
        if (config is MergedConfig)
        {
            mainConfig = (config as MergedConfig).MainConfig;
            subConfig = (config as MergedConfig).SubConfig;
        }
        Dictionary<string, string> patterns = new Dictionary<string, string>();
        foreach (IConfig item in mainConfig.GetListSetting("MelveVo_ImportExport", section))
        {
            string stringSetting = item.GetStringSetting("Name");
            if (string.IsNullOrEmpty(stringSetting))
            {
                throw new Exception(ResourceText.GetString(1072004147));
            }
            string pattern = item.GetStringSetting("Pattern");
            string input = item.GetStringSetting("Regex");
            if (string.IsNullOrEmpty(pattern) && string.IsNullOrEmpty(input))
            {
                throw new Exception(ResourceText.GetString(1072004248));
            }
            if (!string.IsNullOrEmpty(pattern) && !string.IsNullOrEmpty(input))
            {
                throw new Exception(ResourceText.GetString(1072004310));
            }
            if (string.IsNullOrEmpty(pattern))
            {
                pattern = string.Format(ResourceText.GetString(1072004892), input);
            }
            // Within the main config a repeated name overwrites the earlier one, so the last item
            // with that name wins.
            patterns[stringSetting] = pattern;
        }

        if (subConfig != null)
        {
            foreach (IConfig item2 in subConfig.GetListSetting("MelveVo_ImportExport", section))
            {
                string stringSetting2 = item2.GetStringSetting("Name");
                if (string.IsNullOrEmpty(stringSetting2))
                {
                    throw new Exception(ResourceText.GetString(1072004147));
                }
                string text = item2.GetStringSetting("Pattern");
                string stringSetting3 = item2.GetStringSetting("Regex");
                if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(stringSetting3))
                {
                    throw new Exception(ResourceText.GetString(1072004248));
                }
                if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(stringSetting3))
                {
                    throw new Exception(ResourceText.GetString(1072004310));
                }
                if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(stringSetting3))
                {
                    text = string.Format(ResourceText.GetString(1072004892), stringSetting3);
                }
                // Sub-config items only fill names that the main config lacks: if both define
                // Orders, the main pattern is kept. The lookup is case-sensitive, so orders and
                // Orders both survive.
                if (!patterns.ContainsKey(stringSetting2))
                {
                    patterns[stringSetting2] = (text ?? string.Empty);
                }
            }

        }
        // The list was cleared at the start, so calling this again replaces the entries instead of
        // adding to them.
        foreach (KeyValuePair<string, string> item3 in patterns)
        {
            List<NameValuePair> list = this.entries;
            NameValuePair pair = new NameValuePair();
            pair.SetName(item3.Key);
            pair.SetValue(item3.Value);
            list.Add(pair);
        }
    }

    internal bool AllEntriesPresent(IEnumerable<string> suffixesToImport)
    {
        foreach (NameValuePair entry in this.entries)
        {
            // Names are compared case-insensitively through ToLower, so the entry Orders matches
            // the name ORDERS. The first entry with no match is logged and ends the check with
            // false, and with no entries the result is true.
            if (!suffixesToImport.Any((string suffixToImport) => suffixToImport.ToLower() == entry.GetName().ToLower()))
            {
                Logging.WriteError(ResourceText.GetString(1072004926), new object[]
                {
                    entry.GetName()
                });
                return false;
            }
        }
        return true;
    }
}
