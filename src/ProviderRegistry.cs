/*
 * Builds the set of scheduled jobs from configuration at each readiness check. The constructor
 * registers a fixed list of descriptors, each pairing a section title, a list setting name and a
 * factory. IsReady walks them in order, builds one job per list entry with defaults merged in, and
 * hands all jobs to SetJobs. Entry names must be valid and unique across all sections, and the
 * first bad name or failing factory aborts the whole registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelnoTec.Common;

internal sealed class ProviderRegistry : PollingWorker
{
    private IConfig config;

    /// <summary>
    /// Registration walks this list in insertion order, so when two sections use the same entry
    /// name, the one registered later is rejected.
    /// </summary>
    private List<CommandDescriptor> descriptors = new List<CommandDescriptor>();

    public ProviderRegistry(IConfig config)
    {
        this.config = config;

        // The title selects the configuration section and the description names the list setting
        // inside it. Some descriptors share a description, and several build the same step type.
        AddDescriptor(ResourceText.GetString(1071988035), ResourceText.GetString(1071988049),
            (name, c) => new SearchStep(name, c));
        AddDescriptor(ResourceText.GetString(1071988094), ResourceText.GetString(1071988083),
            (name, c) => new SearchStep(name, c));
        AddDescriptor(ResourceText.GetString(1071988103), ResourceText.GetString(1071988116),
            (name, c) => new MailFileImporter(name, c));
        AddDescriptor(ResourceText.GetString(1071988132), ResourceText.GetString(1071988173),
            (name, c) => new AttachmentExtractor(name, c));
        AddDescriptor(ResourceText.GetString(1071988181), ResourceText.GetString(1071988195),
            (name, c) => new ImporterSelector(name, c));
        AddDescriptor(ResourceText.GetString(1071988208), ResourceText.GetString(1071988195),
            (name, c) => new PdfScanImporter(name, c));
        AddDescriptor(ResourceText.GetString(1071987736), ResourceText.GetString(1071987753),
            (name, c) => new XmlImportStep(name, c));
        AddDescriptor(ResourceText.GetString(1071987769), ResourceText.GetString(1071987806),
            (name, c) => new XmlEntityImporter(name, c));
        AddDescriptor(ResourceText.GetString(1071987814), ResourceText.GetString(1071987828),
            (name, c) => new ErpViewImportAction(name, c));
        AddDescriptor(ResourceText.GetString(1071987845), ResourceText.GetString(1071987858),
            (name, c) => new BafImportTask(name, c));
    }

    private void AddDescriptor(string title, string description, CommandDescriptor.ConfigHandler handler)
    {
        var descriptor = new CommandDescriptor();
        descriptor.SetTitle(title);
        descriptor.SetDescription(description);
        descriptor.SetHandler(handler);
        descriptors.Add(descriptor);
    }

    /// <summary>
    /// A fresh dictionary is built on every call, so a failure in any descriptor returns false
    /// before SetJobs runs and no partial set of jobs is applied.
    /// </summary>
    protected override bool IsReady()
    {
        var schedules = new Dictionary<string, RunSchedule>();
        foreach (CommandDescriptor descriptor in descriptors)
        {
            if (!Register(descriptor, schedules))
                return false;
        }

        if (!SetJobs(schedules.Values))
            return false;

        return true;
    }

    private bool Register(CommandDescriptor descriptor, IDictionary<string, RunSchedule> schedules)
    {
        string listName = descriptor.GetDescription();
        string sectionName = descriptor.GetTitle();

        // The top-level defaults section is looked up and prepared again for each descriptor.
        IConfig globalDefaults = null;
        if (config.HasSection(ResourceText.GetString(1071987874)))
        {
            globalDefaults = config.GetSection(ResourceText.GetString(1071987874));
            PrepareSection(listName, globalDefaults);
        }

        // A descriptor whose section is absent contributes no jobs but still counts as success.
        if (config.HasSection(sectionName))
        {
            IConfig sectionDefaults = null;
            if (config.GetSection(sectionName).HasSection(ResourceText.GetString(1071987874)))
            {
                sectionDefaults = config.GetSection(sectionName).GetSection(ResourceText.GetString(1071987874));
                PrepareSection(listName, sectionDefaults);
            }

            IConfig[] entries = config.GetListSetting(sectionName, listName);
            for (int i = 0; i < entries.Length; i++)
            {
                PrepareSection(listName, entries[i]);
                string name = entries[i].GetStringSetting(ResourceText.GetString(1071988031));
                if (!IsValidName(name, schedules.Keys))
                    return false;

                // The entry is always the first argument, and section defaults come before global
                // defaults in the nested merge. When neither defaults section exists, the entry is
                // used as it is.
                IConfig merged;
                if (globalDefaults == null)
                {
                    if (sectionDefaults != null)
                        merged = new MergedConfig(entries[i], sectionDefaults);
                    else
                        merged = entries[i];
                }
                else if (sectionDefaults == null)
                {
                    merged = new MergedConfig(entries[i], globalDefaults);
                }
                else
                {
                    merged = new MergedConfig(entries[i], new MergedConfig(sectionDefaults, globalDefaults));
                }

                try
                {
                    // A descriptor without a handler skips its entries after their names have been
                    // checked. Because those names are never added, they do not block later
                    // duplicates.
                    if (descriptor.GetHandler() != null)
                        schedules.Add(name, descriptor.GetHandler()(name, merged));
                }
                catch (Exception ex)
                {
                    // A throwing factory, for example BafImportTask rejecting a blank required
                    // setting, is logged with the entry name and fails the whole registration.
                    Logging.WriteError(ResourceText.GetString(1071987916) + name + ResourceText.GetString(1071987940), ex);
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Each prepared section only receives connection defaults.
    /// </summary>
    private void PrepareSection(string listName, IConfig section)
    {
        ApplyConnectionDefaults(section);
    }

    private static void ApplyConnectionDefaults(IConfig section)
    {
        if (section.HasSection(ResourceText.GetString(1071987965)))
        {
            ApplyDefaultSetting(section.GetSection(ResourceText.GetString(1071987965)), ResourceText.GetString(1071988489));
        }
    }

    /// <summary>
    /// Declares the named setting as encrypted with an empty default, but only when the section
    /// already has that setting; a null section or an absent setting is left as it is. Failures
    /// from SetDefaultSettings are only logged as info, so registration continues.
    /// </summary>
    public static void ApplyDefaultSetting(IConfig section, string settingName)
    {
        if (section != null && section.HasSetting(settingName))
        {
            var defaults = new ConfigDefaultSetting[]
            {
                new ConfigDefaultSetting {Name = settingName, Value = string.Empty, Flags = ConfigValueFlag.Encrypted}
            };
            try
            {
                section.SetDefaultSettings(defaults);
            }
            catch (Exception ex)
            {
                Logging.WriteInfo(ResourceText.GetString(1071988504) + ex.Message);
            }
        }
    }

    /// <summary>
    /// The checks run in order: null, empty, pattern, then duplicate. Each one logs its own message
    /// and returns false. The duplicate comparison uses string.Equals, which is ordinal and
    /// case-sensitive.
    /// </summary>
    private bool IsValidName(string name, IEnumerable<string> existingNames)
    {
        if (name == null)
        {
            Logging.WriteError(ResourceText.GetString(1071988547));
            return false;
        }

        if (name.Length == 0)
        {
            Logging.WriteError(ResourceText.GetString(1071988615));
            return false;
        }

        if (!Regex.IsMatch(name, ResourceText.GetString(1071988687)))
        {
            Logging.WriteError(ResourceText.GetString(1071988688));
            return false;
        }

        if (existingNames.Any(n => n.Equals(name)))
        {
            Logging.WriteError(ResourceText.GetString(1071988242), name);
            return false;
        }

        return true;
    }

    protected override void OnCycleCompleted()
    {
        // Disconnect runs only when the singleton reports an instance; it is called after every
        // completed cycle.
        if (Singleton<ConnectionManager, ConnectionManager>.Instance != null)
            Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
    }
}
