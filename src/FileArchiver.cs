/*
 * Collects files from a configured source folder and, once each file's result is reported, moves
 * it into a processed folder or an error folder. Configure checks the source folder, the target
 * folders and the file-name regex, and builds the grouper. CollectItems searches the source
 * lazily, pops up to m_maxFilesPerRun matches and lets the grouper group them. It returns one
 * ExpressionEntry per file, carrying path, folder and regex-group variables. HandleFailures routes
 * each file by its result code through QueueForPrimary or QueueForSecondary to MoveToTarget and
 * keeps failed moves for retry. Execute ends the cycle and deletes dated archive folders older
 * than the configured day count.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;
using WeldaVik;

class FileArchiver : IImportJob
{
    /// <summary>
    /// Regex source from the configuration, matched case-insensitively against file names in
    /// search; only ValidatePattern sets it, and only after the regex compiles.
    /// </summary>
    protected string pattern;
    /// <summary>
    /// Built by ProviderFactory in ValidatePattern. CollectItems passes it the popped files to
    /// group, and HandleFailures asks IsReady to decide whether group keys are moved too.
    /// </summary>
    protected IResolver grouper;

    /// <summary>
    /// Result of grouper.Resolve: group key mapped to each file path in that group, with that
    /// file's variables. HandleFailures reads this from the last CollectItems call.
    /// </summary>
    private Dictionary<string, Dictionary<string, EvaluationVars>> m_files;
    /// <summary>
    /// Regex matches waiting to be handed out; null means no search has run yet this cycle. search
    /// fills it, CollectItems drains it in batches, and Execute resets it to null.
    /// </summary>
    private Stack<NamedSettings> m_fileGroups;
    protected SearchOption searchOption;
    /// <summary>
    /// Source folder with a trailing separator, as built by ResolveSourceDirectory; setupInputVars
    /// and MoveToTarget cut this prefix off file folders.
    /// </summary>
    private string m_root;
    /// <summary>
    /// Resolved target for files that succeeded, with a trailing separator; it is empty when not
    /// configured, and those files then stay where they are.
    /// </summary>
    private string m_processedPath;
    private bool m_useDateTimeSubPath;
    /// <summary>
    /// When true, successful files go under m_deleteFolder inside the processed path, which is the
    /// folder Execute cleans up.
    /// </summary>
    private bool m_deletePath;
    /// <summary>
    /// Resolved target for failed files; it is empty when not configured.
    /// </summary>
    private string m_skippedPath;
    /// <summary>
    /// Files whose move failed are kept here and retried on the next CollectItems until the move
    /// succeeds. Execute clears these lists.
    /// </summary>
    private List<string> m_succeeded = new List<string>();
    /// <summary>
    /// Files whose move to the error folder failed; the next CollectItems retries them with code 3.
    /// </summary>
    private List<string> m_failed = new List<string>();
    /// <summary>
    /// Files left in the source because no target folder is set; CollectItems skips them until
    /// Execute clears the list.
    /// </summary>
    private List<string> m_skipped = new List<string>();
    /// <summary>
    /// Age in days at which Execute deletes dated folders; zero or below turns cleanup off.
    /// </summary>
    private int m_deleteOlder = -1;
    /// <summary>
    /// Upper bound on the matches popped per CollectItems call; the rest stay on m_fileGroups for
    /// the next call.
    /// </summary>
    private int m_maxFilesPerRun = 500;
    /// <summary>
    /// Created lazily by GetFileLock. MoveToTarget releases each file from it before moving, and
    /// Execute disposes it.
    /// </summary>
    private IFileLock m_fileLock;
    /// <summary>
    /// Subfolder name from the configuration, used under both target folders and as the folder
    /// Execute scans for dated subfolders.
    /// </summary>
    private string m_deleteFolder;
    /****************************************************************************
    * 
    */
    public FileArchiver()
    {
    }
    /****************************************************************************
    * 
    */
    public IEnumerable<IDocumentHandleProvider> CollectItems(EvaluationVars _args)
    {
        // Each call takes the next batch from the search stack, so successive calls in one cycle
        // walk through all matches; the search itself runs once per cycle because Execute resets
        // m_fileGroups to null.
        List<ExpressionEntry> rInputFiles = new List<ExpressionEntry>();

        if (m_fileGroups == null) search();

        if (m_fileGroups.Count == 0)
        {
            // An empty result still replaces m_files, so HandleFailures does not see groups from
            // an earlier batch.
            m_files = new Dictionary<string, Dictionary<string, EvaluationVars>>();

            return new List<ExpressionEntry>();
        }

        // Keys are each popped entry's name, and Dictionary.Add throws if two popped entries share
        // a name.
        Dictionary<string, EvaluationVars> groupVars = new Dictionary<string, EvaluationVars>();

        for (int i = 0; i < m_maxFilesPerRun && m_fileGroups.Any(); i++)
        {
            var file = m_fileGroups.Pop();

            var currVars = new EvaluationVars();
            foreach (var pair in file.GetValues())
            {
                HelperExtensions.SetVar(currVars, pair.Key, pair.Value);
            }
            groupVars.Add(file.GetName(), currVars);
        }

        Logging.WriteInfo(groupVars.Count == 1 ? ResourceText.GetString(1071977526) : String.Format(ResourceText.GetString(1071977500), groupVars.Count));

        m_files = grouper.Resolve(groupVars);
        // Popped files that the grouper leaves out of its map are not offered as items in this
        // call.
        foreach (var mapPair in m_files)
        {
            foreach (var inFilePair in mapPair.Value)
            {
                var inFile = inFilePair.Key;
                // Files already handled earlier in the cycle are not offered again: a file in
                // m_succeeded or m_failed only gets its move retried, and it leaves the list once
                // that move succeeds.
                if (m_skipped.Contains(inFile))
                    continue;
                if (m_succeeded.Contains(inFile))
                {
                    if (!string.IsNullOrEmpty(m_processedPath))
                    {
                        if (MoveToTarget(inFile, 0))
                        {
                            m_succeeded.Remove(inFile);
                        }
                    }
                    continue;
                }
                if (m_failed.Contains(inFile))
                {
                    if (!string.IsNullOrEmpty(m_skippedPath))
                    {
                        // Any non-zero code sends MoveToTarget to the error folder, so code 3
                        // makes this retry go there.
                        if (MoveToTarget(inFile, 3))
                        {
                            m_failed.Remove(inFile);
                        }
                    }
                    continue;
                }

                // The ArchiveEntry key carries the path, so HandleFailures can map each result
                // back to its file and group.
                var ctx = new ExpressionEntry();

                ctx.SetContext(this);
                var entry = new ArchiveEntry();
                entry.SetPath(inFile);
                ctx.SetKey(entry);
                ctx.SetVariables(new EvaluationVars());
                ctx.SetLabel(inFile);
                
                EvaluationVars vars = ctx.GetEvaluationVars();

                HelperExtensions.SetVar(vars, ResourceText.GetString(1071979197), inFile);
                HelperExtensions.SetVar(vars, ResourceText.GetString(1071977557), Path.GetFileName(inFile));

                // Variables are set in this order: path and name, source-folder parts, the
                // grouper's per-file values, and _args last.
                setupInputVars(vars, inFile);

                //get groupdata for current file
                foreach (var groupPair in (Dictionary<string, object>)mapPair.Value[inFile])
                {
                    HelperExtensions.SetVar(vars, groupPair.Key, groupPair.Value);
                }
                //get generally given vars
                foreach (var argsPair in (Dictionary<string, object>)_args)
                {
                    HelperExtensions.SetVar(vars, argsPair.Key, argsPair.Value);
                }

                rInputFiles.Add(ctx);
            }
        }

        return rInputFiles;
    }

    /****************************************************************************
    * 
    */
    private void search()
    {
        // Lists the source folder once per cycle, keeps only existing files whose name matches the
        // regex, and pushes one entry per file that holds its named capture groups.
        Logging.WriteInfo(ResourceText.GetString(1071977573));

        m_fileGroups = new Stack<NamedSettings>();

        Regex rex = new Regex(pattern, RegexOptions.IgnoreCase);

        string[] files = null;
        try
        {
            files = Directory.GetFiles(m_root, ResourceText.GetString(1071977606), searchOption);
        }
        catch (Exception e)
        {
            Logging.WriteError(ResourceText.GetString(1071977630) + m_root + ResourceText.GetString(1071981212), e);

            return;
        }

        foreach (string file in files)
        {
            if(File.Exists(file))
            {
                var match = rex.Match(Path.GetFileName(file));

                if (match.Success)
                {
                    var groupedFile = new NamedSettings(file);
                    //get found pattern group names
                    var groupNames = rex.GetGroupNames();
                    foreach (var groupName in groupNames)
                    {
                        //ignore first entry since it is the whole match
                        //won't be stored because it is unnamed
                        if (groupName == ResourceText.GetString(1071985407) || groupName.Length == 0)
                            continue;

                        // Only groups that actually captured are stored; optional groups that took
                        // no part in the match are left out rather than stored as empty.
                        if (match.Groups[groupName].Captures.Count != 0)
                        {
                            groupedFile.GetValues().Add(groupName, match.Groups[groupName].Value);
                        }
                    }

                    // A listing error ends the search with an empty stack, which CollectItems
                    // treats as "no files".
                    m_fileGroups.Push(groupedFile);
                }
            }
        }

        if (m_fileGroups.Count == 0)
        {
            Logging.WriteInfo(ResourceText.GetString(1071977657));

            return;
        }
        else
        {
            Logging.WriteInfo(m_fileGroups.Count > 1 ? String.Format(ResourceText.GetString(1071978253), m_fileGroups.Count) : ResourceText.GetString(1071977681));
        }
    }

    /****************************************************************************
    * 
    */
    private void setupInputVars(EvaluationVars _vars, string _file)
    {
        // add full path of input directory
        HelperExtensions.SetVar(_vars, ResourceText.GetString(1071978280), m_root);

        // create string arrays with directory names
        HelperExtensions.SetVar(_vars, ResourceText.GetString(1071981521), new string[] { });
        HelperExtensions.SetVar(_vars, ResourceText.GetString(1071978297), new string[] { });

        // Splits the file's folder below m_root into names. E.g. m_root C:\in\ and file
        // C:\in\a\b\f.txt give a\b, so the arrays become [a, b] and reversed [b, a]. A file
        // directly in m_root keeps both arrays empty, because its folder C:\in is shorter than
        // m_root.
        string sDirectory = Path.GetDirectoryName(_file);
        if (string.Compare(sDirectory, m_root) != 0 && sDirectory.Length > m_root.Length)
        {
            int pos = m_root.Length;
            if (sDirectory.Length > pos)
            {
                if (sDirectory[pos] == Path.DirectorySeparatorChar || sDirectory[pos] == Path.AltDirectorySeparatorChar)
                    pos++;
            }
            if (sDirectory.Length > pos)
            {
                sDirectory = sDirectory.Substring(pos);
                string[] sDirs = sDirectory.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });

                HelperExtensions.SetVar(_vars, ResourceText.GetString(1071981521), sDirs);
                HelperExtensions.SetVar(_vars, ResourceText.GetString(1071978297), sDirs.Reverse().ToArray());
            }
        }
    }
    /****************************************************************************
    * 
    */
    public bool Configure(IConfig _config, EvaluationVars _vars)
    {
        // Reads the scalar settings first, then resolves the folders and the pattern. The
        // variables gathered while resolving folders reach _vars only when both steps succeed.
        EvaluationVars pathVars = new EvaluationVars();

        m_deleteOlder = _config.GetIntSetting(ResourceText.GetString(1071978334), -1);
        searchOption = _config.GetBoolSetting(ResourceText.GetString(1071978342), false) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        m_maxFilesPerRun = _config.GetIntSetting(ResourceText.GetString(1071978376), 500);
        m_deletePath = _config.GetBoolSetting(ResourceText.GetString(1071978412), true);
        m_useDateTimeSubPath = _config.GetBoolSetting(ResourceText.GetString(1071978420), true);

        if (!ResolveSourceDirectory(_config, pathVars))
            return false;

        if (!ValidatePattern(_config))
            return false;

        foreach (var pair in (Dictionary<string, object>)pathVars)
            HelperExtensions.SetVar(_vars, pair.Key, pair.Value);

        return true;
    }
    /****************************************************************************
    * 
    */
    protected virtual bool ValidatePattern(IConfig _config)
    {
        // Fails unless the pattern setting is present, non-empty and compiles as a regex, and
        // unless, for one specific map mode, a required companion setting is non-empty. Only then
        // are grouper and pattern assigned, so a failed call leaves both as they were.
        if (!_config.HasSetting(ResourceText.GetString(1071987311)))
        {
            Logging.WriteError(ResourceText.GetString(1071978433));

            return false;
        }

        string filemapperpattern = _config.GetStringSetting(ResourceText.GetString(1071987311));

        if (string.IsNullOrEmpty(filemapperpattern))
        {
            Logging.WriteError(ResourceText.GetString(1071978005));

            return false;
        }

        //check the new file mapper pattern
        try
        {
            Regex testRex = new Regex(filemapperpattern);
        }
        catch (Exception e)
        {
            Logging.WriteError(ResourceText.GetString(1071978089), e);
            return false;
        }

        string mapMode = _config.GetStringSetting(ResourceText.GetString(1071978149))?.ToLower();

        if (mapMode == ResourceText.GetString(1071978163) && string.IsNullOrEmpty(_config.GetStringSetting(ResourceText.GetString(1071978185))))
        {
            Logging.WriteError(ResourceText.GetString(1071978193));

            return false;
        }

        grouper = ProviderFactory.CreateProvider(_config);
        pattern = filemapperpattern;

        return true;
    }

    /****************************************************************************
    * 
    */
    public IFileLock GetFileLock()
    {
        // The lock kind depends on which targets are set: a processed folder takes precedence,
        // then the error folder, else a read-only lock. The choice is cached until Execute
        // disposes it.
        if (m_fileLock == null)
        {
            bool bOnlyOneTryAtEndOfProcessing = !string.IsNullOrEmpty(m_skippedPath);

            if (!string.IsNullOrEmpty(m_processedPath))
            {
                m_fileLock = new FileLock();
            }
            else if (bOnlyOneTryAtEndOfProcessing)
            {
                m_fileLock = new TryWriteFileLock();
            }
            else
            {
                m_fileLock = new ReadOnlyFileLock();
            }
        }

        return m_fileLock;
    }

    /****************************************************************************
    * 
    */
    public void Execute()
    {
        // Ends the cycle: resets the search and retry lists and disposes the lock, so the next
        // CollectItems searches again and a new lock is made.
        m_fileGroups = null;
        m_skipped.Clear();
        m_succeeded.Clear();
        m_failed.Clear();
        try
        {
            ((IDisposable)m_fileLock)?.Dispose();
        }
        catch (Exception e)
        {
            Logging.WriteError(ResourceText.GetString(1071976799), e);
        }
        m_fileLock = null;

        // Cleanup runs on each Execute while m_deleteOlder is positive, but it needs a processed
        // folder, since it scans m_deleteFolder under that folder; files moved to the error folder
        // are not touched.
        if (m_deleteOlder > 0)
        {
            string path = m_processedPath;

            Logging.WriteInfo(ResourceText.GetString(1071976843), m_deleteFolder);

            if (string.IsNullOrEmpty(path))
            {
                Logging.WriteInfo(ResourceText.GetString(1071976864));

                return;
            }

            path = Path.Combine(path, m_deleteFolder);

            if (m_deleteOlder == 1)
            {
                Logging.WriteInfo(ResourceText.GetString(1071976947), path);
            }
            else
            {
                Logging.WriteInfo(ResourceText.GetString(1071976543), path, m_deleteOlder);
            }

            if (Directory.Exists(path))
            {
                string[] dirs = null;
                try
                {
                    dirs = Directory.GetDirectories(path);
                }
                catch (Exception e)
                {
                    Logging.WriteError(ResourceText.GetString(1071976614) + path + ResourceText.GetString(1071976683), e);

                    return;
                }

                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir);
                    DateTime date = DateTime.MaxValue;

                    try
                    {
                        // Folder names are parsed with the same format MoveToTarget uses for its
                        // date subfolders; names that do not parse are logged and kept.
                        date = DateTime.ParseExact(name, ResourceText.GetString(1071977231), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        Logging.WriteError(ResourceText.GetString(1071977244), name);
                        continue;
                    }

                    // Age is measured from the folder's date to the start of today. With
                    // m_deleteOlder 7, a folder dated seven days before today gives 7 and is
                    // deleted, and one dated six days before is kept.
                    TimeSpan span = DateTime.Now.Date - date;

                    if (span.TotalDays >= m_deleteOlder)
                    {
                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch (Exception e)
                        {
                            Logging.WriteError(ResourceText.GetString(1071977341) + dir + ResourceText.GetString(1071977349), e);

                            continue;
                        }

                        Logging.WriteInfo(ResourceText.GetString(1071977407), dir);
                    }
                }

                Logging.WriteInfo(ResourceText.GetString(1071977427), m_deleteFolder);
            }
        }
    }

    /****************************************************************************
    * 
    */
    protected bool ResolveSourceDirectory(IConfig _config, EvaluationVars _vars)
    {
        // Requires a non-empty, existing source folder, normalised to the primary separator with
        // one trailing separator. It then resolves both target folders against it and rejects them
        // if they are the same folder; m_root is set only after every check passes.
        if (!_config.HasSetting(ResourceText.GetString(1071978280)) || string.IsNullOrEmpty(_config.GetStringSetting(ResourceText.GetString(1071978280), string.Empty)))
        {
            Logging.WriteError(ResourceText.GetString(1071976963));
            return false;
        }
        string path = _config.GetStringSetting(ResourceText.GetString(1071978280), string.Empty).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            path = path + Path.DirectorySeparatorChar;
        }
        if (!Directory.Exists(path))
        {
            Logging.WriteError(ResourceText.GetString(1071977066));
            return false;
        }

        // The source folder is added to _vars before the targets are resolved, so their
        // expressions can refer to it.
        _vars.Add(ResourceText.GetString(1071978280), path);

        string processedPath;
        if (!processed(_config, path, _vars, out processedPath))
        {
            return false;
        }
        else
        {
            m_processedPath = processedPath;
        }

        string errorpath;
        if (!error(_config, path, _vars, out errorpath))
        {
            return false;
        }
        else
        {
            m_skippedPath = errorpath;
        }

        if (!string.IsNullOrEmpty(m_processedPath) && !string.IsNullOrEmpty(m_skippedPath) && compare(m_processedPath, m_skippedPath))
        {
            Logging.WriteError(ResourceText.GetString(1071977148));
            return false;
        }

        m_deleteFolder = _config.GetStringSetting(ResourceText.GetString(1071988031));

        m_root = path;
        return true;
    }

    /****************************************************************************
    * 
    **/
    private bool processed(IConfig _config, string _input, EvaluationVars _vars, out string path)
    {
        // Resolves the processed folder: an absent setting is allowed unless
        // Program.IsServiceMode() is true, and a present but empty one fails. The value is
        // expanded as an expression with _vars and made absolute. It must not equal the source
        // and, with recursive search, must not lie inside it; a missing folder is created.
        path = string.Empty;

        if (!_config.HasSetting(ResourceText.GetString(1071983432)))
        {
            if (isConssitencyRequired())
            {
                Logging.WriteError(ResourceText.GetString(1071975709));
                return false;
            }

            return true;
        }
        string root = _config.GetStringSetting(ResourceText.GetString(1071983432));

        if (string.IsNullOrEmpty(root))
        {
            Logging.WriteError(ResourceText.GetString(1071975815));
            return false;
        }

        try
        {
            root = Path.GetFullPath(ExpressionProcessing.Process(root, _vars));
        }
        catch (Exception e)
        {
            Logging.WriteError(ResourceText.GetString(1071975891), e);

            return false;
        }

        if (string.IsNullOrEmpty(root))
        {
            Logging.WriteError(ResourceText.GetString(1071975480));

            return false;
        }

        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root = root + Path.DirectorySeparatorChar;
        }

        if (!string.IsNullOrEmpty(_input))
        {
            if (compare(root, _input))
            {
                Logging.WriteError(ResourceText.GetString(1071975570));

                return false;
            }

            // With AllDirectories the search would also list files already moved into a target
            // inside the source, so that layout is refused.
            if (searchOption == SearchOption.AllDirectories && isSubDir(root, _input))
            {
                Logging.WriteError(ResourceText.GetString(1071976207));

                return false;
            }
        }

        if (!Directory.Exists(root))
        {
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception e)
            {
                Logging.WriteError(ResourceText.GetString(1071976314), e);

                return false;
            }
        }

        path = root;
        return true;
    }
    /// <summary>
    /// Decides whether a missing processed-folder setting is an error, which is the case in service
    /// mode.
    /// </summary>
    private bool isConssitencyRequired()
    {
        return Program.IsServiceMode();
    }

    /****************************************************************************
    * 
    **/
    private bool error(IConfig _config, string _input, EvaluationVars _vars, out string path)
    {
        // Follows the same steps as processed for the error folder, with its own setting and
        // messages.
        path = string.Empty;

        if (!_config.HasSetting(ResourceText.GetString(1071983448)))
        {
            if (isCSDConssitencyRequired())
            {
                Logging.WriteError(ResourceText.GetString(1071976386));
                return false;
            }

            return true;
        }

        string root = _config.GetStringSetting(ResourceText.GetString(1071983448));

        if (string.IsNullOrEmpty(root))
        {
            Logging.WriteError(ResourceText.GetString(1071976015));
            return false;
        }

        try
        {
            root = Path.GetFullPath(ExpressionProcessing.Process(root, _vars));
        }
        catch (Exception e)
        {
            Logging.WriteError(ResourceText.GetString(1071976090), e);
            return false;
        }

        if (string.IsNullOrEmpty(root))
        {
            Logging.WriteError(ResourceText.GetString(1071976162));
            return false;
        }

        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root = root + Path.DirectorySeparatorChar;
        }

        if (!string.IsNullOrEmpty(_input))
        {
            if (compare(root, _input))
            {
                Logging.WriteError(ResourceText.GetString(1071974751));
                return false;
            }

            if (searchOption == SearchOption.AllDirectories && isSubDir(root, _input))
            {
                Logging.WriteError(ResourceText.GetString(1071974843));
                return false;
            }
        }

        if (!Directory.Exists(root))
        {
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception e)
            {
                Logging.WriteError(ResourceText.GetString(1071974441), e);
                return false;
            }
        }

        path = root;
        return true;
    }
    private bool isCSDConssitencyRequired()
    {
        return Program.IsServiceMode();
    }

    /****************************************************************************
    * 
    */
    private bool compare(string _inDir, string _outDir)
    {
        // Two empty values count as equal and one empty value as different; otherwise paths are
        // compared case-insensitively after trailing separators are trimmed.
        if (string.IsNullOrEmpty(_inDir) || string.IsNullOrEmpty(_outDir))
        {
            return string.IsNullOrEmpty(_inDir) && string.IsNullOrEmpty(_outDir);
        }

        return string.Equals(HelperExtensions.TrimTrailingSeparators(_inDir), HelperExtensions.TrimTrailingSeparators(_outDir), StringComparison.OrdinalIgnoreCase);
    }
    /****************************************************************************
    * 
    */
    private static bool isSubDir(string _dir1, string _dir2)
    {
        // Returns whether _dir1 is _dir2 or lies below it. A trailing separator is added to both,
        // so C:\in2\ is not taken as below C:\in\; an empty _dir2 counts as containing everything.
        if (string.IsNullOrEmpty(_dir2))
        {
            return true;
        }
        if (string.IsNullOrEmpty(_dir1))
        {
            return string.IsNullOrEmpty(_dir2);
        }

        _dir1 = _dir1.TrimEnd(Path.AltDirectorySeparatorChar);
        if (!_dir1.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            _dir1 += Path.DirectorySeparatorChar;
        }

        _dir2 = _dir2.TrimEnd(Path.AltDirectorySeparatorChar);
        if (!_dir2.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            _dir2 += Path.DirectorySeparatorChar;
        }

        return _dir1.StartsWith(_dir2, StringComparison.OrdinalIgnoreCase);
    }
    /****************************************************************************
    * 
    */
    public virtual int HandleFailures(IEnumerable<IFailureInfo> _results)
    {
        // For each group from the last CollectItems, collects the results whose ArchiveEntry path
        // belongs to that group and moves each file by its code: zero to the processed folder, any
        // other code to the error folder. The return value is the highest error code seen.
        int rExitCode = 0;

        foreach (var pair in m_files)
        {
            IFailureInfo[] results = _results.Where(x => x.GetHandle() is ArchiveEntry entry && pair.Value.ContainsKey(entry.GetPath())).ToArray();

            bool bErrorsFound = false;

            foreach (var result in results)
            {
                string path = (result.GetHandle() as ArchiveEntry).GetPath();

                if (result.GetErrorCode() == 0)
                {
                    QueueForPrimary(path, 0);

                    continue;
                }

                bErrorsFound = true;

                rExitCode = Math.Max(rExitCode, result.GetErrorCode());

                Logging.WriteError(ResourceText.GetString(1071974512), path);

                if (!string.IsNullOrEmpty(result.GetErrorMessage()))
                {
                    if (result.GetException() != null && result.GetException().Message != result.GetErrorMessage())
                    {
                        Logging.WriteError(result.GetErrorMessage(), result.GetException());
                    }
                    else
                    {
                        Logging.WriteError(result.GetErrorMessage());
                    }
                }

                QueueForSecondary(path, result.GetErrorCode());
            }

            // When the grouper is not ready, the group key itself is moved too. It goes to the
            // processed folder only if no result failed and the number of results equals the
            // group's file count; otherwise it goes to the error folder with a code of at least 3.
            if (!grouper.IsReady())
            {
                if (!bErrorsFound && results.Length == pair.Value.Count)
                {
                    QueueForPrimary(pair.Key, 0);
                }
                else
                {
                    Logging.WriteError(ResourceText.GetString(1071974586), pair.Key);

                    QueueForSecondary(pair.Key, Math.Max(rExitCode, 3));
                }
            }
        }

        // Moves that failed this run raise the exit code to at least 5 (processed) or 6 (error),
        // and they are retried on the next CollectItems.
        if (m_succeeded.Any())
        {
            rExitCode = Math.Max(rExitCode, 5);
        }
        if (m_failed.Any())
        {
            rExitCode = Math.Max(rExitCode, 6);
        }

        return rExitCode;
    }

    /****************************************************************************
    * 
    */
    protected void QueueForPrimary(string _file, int _code)
    {
        // A file whose move fails is kept in m_succeeded for a retry on the next CollectItems.
        // With no processed folder the file stays put and goes into m_skipped instead.
        if (!string.IsNullOrEmpty(m_processedPath))
        {
            if (!MoveToTarget(_file, _code))
            {
                m_succeeded.Add(_file);
            }
        }
        else
        {
            m_skipped.Add(_file);
        }
    }

    /// <summary>
    /// Routes to the error folder in the same way; a failed move is kept in m_failed for a retry.
    /// </summary>
    protected void QueueForSecondary(string _file, int _code)
    {
        if (!string.IsNullOrEmpty(m_skippedPath))
        {
            if (!MoveToTarget(_file, _code))
            {
                m_failed.Add(_file);
            }
        }
        else
        {
            m_skipped.Add(_file);
        }
    }

    /****************************************************************************
    * 
    */
    protected bool MoveToTarget(string _file, int _code)
    {
        // Returns true when the file ends up in its target, when there is no target folder, or for
        // code 7. It returns false when creating the folder or moving the file fails.
        string path;

        if (_code == 0)
        {
            path = m_processedPath;
        }
        else
        {
            path = m_skippedPath;
        }

        if (string.IsNullOrEmpty(path))
        {
            return true;
        }

        // A zero code builds the processed path, an optional m_deleteFolder and an optional date
        // folder. Other codes always add m_deleteFolder and a date folder under the error path;
        // Path.Combine skips the empty parts.
        if (_code == 0)
        {
            string suffix = m_deletePath ? m_deleteFolder : string.Empty;
            string dateSubPath = m_useDateTimeSubPath ? DateTime.Now.ToString(ResourceText.GetString(1071977231)) : string.Empty;

            path = Path.Combine(path, suffix, dateSubPath);
        }
        else
        {
            path = Path.Combine(path, m_deleteFolder, DateTime.Now.ToString(ResourceText.GetString(1071977231)));
        }

        string dir = Path.GetDirectoryName(_file);
        if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            dir = dir + Path.DirectorySeparatorChar;
        }

        // The file's folder below m_root is appended, so the source tree is mirrored. E.g. m_root
        // C:\in\ and file C:\in\a\f.txt give folder C:\in\a\, which is longer, so a\ is added to
        // the target.
        if (dir.Length > m_root.Length)
        {
            path = Path.Combine(path, dir.Substring(m_root.Length));
        }

        try
        {
            string fileName;
            string destinationPath;
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    if (_code == 0)
                    {
                        Logging.WriteError(ResourceText.GetString(1071975170) + path + ResourceText.GetString(1071975238), e);
                    }
                    else
                    {
                        Logging.WriteError(ResourceText.GetString(1071975264) + path + ResourceText.GetString(1071975238), e);
                    }

                    return false;
                }
            }

            fileName = Path.GetFileName(_file);
            destinationPath = Path.Combine(path, fileName);

            //make sure the file is new in the given folder
            while (File.Exists(destinationPath))
            {
                // Each pass asks for a name that differs from the current folder listing, until no
                // file with that name exists.
                fileName = FileNameGenerator.GenerateUniqueFileName(fileName, Directory.GetFiles(path));
                destinationPath = Path.Combine(path, fileName);
            }

            //release the surveillance of the given file by our own
            if (m_fileLock != null)
            {
                try
                {
                    //do not move the "undone" file at all since we can't guarantee any more that
                    //the _file isn't used by any other
                    if (_code == 7)
                    {
                        Logging.WriteInfo(ResourceText.GetString(1071975335), _file);
                        return true;
                    }
                }
                finally
                {
                    try
                    {
                        m_fileLock.ReleaseFile(_file);
                    }
                    catch
                    {
                    }
                }
            }

            //try our best to move the file and note the exception
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    File.Move(_file, destinationPath);
                    break;
                }
                catch (IOException e)
                {
                    Logging.WriteError(String.Format(ResourceText.GetString(1071975416), _file, destinationPath, i + 1, 5), e);

                    if (i < 4)
                    {
                        // Only IOException is retried, up to five attempts with waits of 500,
                        // 1000, 1500 and 2000 ms between them; other exceptions reach the outer
                        // catch and return false.
                        System.Threading.Thread.Sleep(500 * (i + 1));
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // should be most likely true
            if (File.Exists(destinationPath))
            {
                Logging.WriteInfo(ResourceText.GetString(1071974985), _file, destinationPath);

                return true;
            }

            Logging.WriteError(ResourceText.GetString(1071975028), _file, destinationPath);

            return false;
        }
        catch (Exception e)
        {
            Logging.WriteError(ResourceText.GetString(1071980185) + _file + ResourceText.GetString(1071975093) + path + ResourceText.GetString(1071975129), e);
        }

        return false;
    }

    /****************************************************************************
    * 
    **/
    protected sealed class ArchiveEntry : ArchiveItemBase
    {
        /// <summary>
        /// Path of the source file this item stands for; CollectItems sets it and HandleFailures
        /// reads it back.
        /// </summary>
        private string m_path;
        public ArchiveEntry() : base()
        {

        }
        public string GetPath()
        {
            return m_path;
        }

        public void SetPath(string _path)
        {
            m_path = _path;
        }
    }
}

//eof "InputFileSource.cs"
