/*
 * Configuration and connection pieces for imports. ImportModeBase.LoadMode reads the 'type'
 * setting into a process mode and then calls the subclass's ApplyConfiguration:
 * ImportFolderSettings normalizes and checks remote folder paths, and ModeRequirement rejects
 * anything but imports. MailServerSettings reads server, port, SSL and credentials in Configure
 * and later uses them in Attach to connect and log in a mail client. DocumentStreamAdapter exposes
 * an expression entry as an import item, and ServiceInitializer sets the inherited pattern from an
 * app name.
 */
using System;
using System.IO;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MailKit;

/// <summary>
/// Wraps an ExpressionEntry; handle and stream are both fetched from the wrapped entry on every
/// call, nothing is cached.
/// </summary>
internal sealed class DocumentStreamAdapter : ImportItem2, IDocumentHandleProvider
{
    private readonly ExpressionEntry source;

    public DocumentStreamAdapter(ExpressionEntry fileSystemItem)
    {
        source = fileSystemItem;
    }

    public ExpressionEntry GetSource()
    {
        return source;
    }

    public ArchiveItemBase GetHandle()
    {
        return GetSource().GetHandle();
    }

    /// <summary>
    /// The entry's label names the file, and it is opened through the file lock of the entry's
    /// context rather than directly.
    /// </summary>
    public Stream OpenStream()
    {
        return GetSource().GetContext().GetFileLock().OpenFile(GetSource().GetLabel());
    }
}
/// <summary>
/// Holds three normalized remote folder paths; they are stored only after every check passes, so a
/// thrown exception leaves the previous values untouched.
/// </summary>
internal sealed class ImportFolderSettings : ImportModeBase
{
    private string sourcePath;
    private string targetFolder;
    private string archiveFolder;

    public ImportFolderSettings()
    {
    }

    public string GetSourcePath()
    {
        return sourcePath;
    }

    public void SetSourcePath(string value)
    {
        sourcePath = value;
    }

    public string GetTargetFolder()
    {
        return targetFolder;
    }

    public void SetTargetFolder(string value)
    {
        targetFolder = value;
    }

    public string GetArchiveFolder()
    {
        return archiveFolder;
    }

    public void SetArchiveFolder(string value)
    {
        archiveFolder = value;
    }

    protected override void ApplyConfiguration(IConfig config, EvaluationVars vars)
    {
        // The architect path is required in both modes, while the spool and trash paths are
        // checked only for exports.
        string text = ReadPathSetting(config, "architect");
        if (string.IsNullOrEmpty(text))
        {
            throw new Exception(tr._("Remote-Architect must be set! Example: //something/filing/DMS/archive"));
        }
        string text2 = ReadPathSetting(config, "scan.spool");
        string text3 = ReadPathSetting(config, "scan_trash");
        if (GetMode() == ProcessMode.Export)
        {
            if (string.IsNullOrEmpty(text2))
            {
                throw new Exception(tr._("Remote-ScanSpool must be set for exports! Example: //something/filing/DMS/archive_scans/spool"));
            }
            // Paths are compared after normalization, so '//a/b/' and '/a/b' count as the same
            // folder.
            if (text2 == text || text3 == text)
            {
                throw new Exception(tr._("Remote-ScanSpool cannot be set to the same directory as Remote-Architect!"));
            }
            // The spool is non-empty at this point, so equality means both were configured to the
            // same folder.
            if (text2 == text3)
            {
                throw new Exception(tr._("Remote-ScanSpool and Remote-ScanTrash cannot be the same directory!"));
            }
        }
        // In import mode the spool and trash paths may be stored empty.
        SetSourcePath(text);
        SetTargetFolder(text2);
        SetArchiveFolder(text3);
    }

    /// <summary>
    /// Splits on '/', drops empty parts and rejoins behind one leading slash: 'a//b/' becomes
    /// '/a/b' and '///' becomes '/'. A missing or empty setting stays empty.
    /// </summary>
    private static string ReadPathSetting(IConfig config, string settingName)
    {
        string text = config.GetStringSetting(settingName, string.Empty);
        if (!string.IsNullOrEmpty(text))
        {
            string[] array = text.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            text = "/";
            if (array != null && array.Length != 0)
            {
                text += string.Join("/", array);
            }
        }
        return text;
    }
}
/// <summary>
/// Sets the inherited pattern and grouper fields; SetAppName must be called before ValidatePattern
/// for the name to take effect.
/// </summary>
internal sealed class ServiceInitializer : FileArchiver
{
    private string appName;

    public ServiceInitializer()
    {
    }

    /// <summary>
    /// Always returns true; each call replaces the grouper with a new VariableGroupProcessor.
    /// </summary>
    protected override bool ValidatePattern(IConfig config)
    {
        // A null, empty or whitespace-only app name falls back to the pattern 'default'.
        if (string.IsNullOrWhiteSpace(GetAppName()))
        {
            pattern = "default";
        }
        else
        {
            pattern = GetAppName();
        }
        grouper = new VariableGroupProcessor();
        return true;
    }

    public string GetAppName()
    {
        return appName;
    }

    public void SetAppName(string value)
    {
        appName = value;
    }
}
/// <summary>
/// Base for mode-specific settings: LoadMode parses the direction and then hands the rest of the
/// config to the subclass.
/// </summary>
internal abstract class ImportModeBase
{
    private MailConnectionBase owner;
    private ProcessMode mode;

    protected ImportModeBase()
    {
    }

    public MailConnectionBase GetOwner()
    {
        return owner;
    }

    public void SetOwner(MailConnectionBase value)
    {
        owner = value;
    }

    public ProcessMode GetMode()
    {
        return mode;
    }

    public void SetMode(ProcessMode value)
    {
        mode = value;
    }

    public void LoadMode(IConfig config, EvaluationVars vars)
    {
        ProcessMode direction;
        // Matching is case-insensitive, so 'Export' or 'IMPORT' both work; a missing type reads as
        // empty and throws.
        switch (config.GetStringSetting("type", string.Empty).ToLowerInvariant())
        {
            case "export":
                direction = ProcessMode.Export;
                break;
            case "import":
                direction = ProcessMode.Import;
                break;
            default:
                throw new Exception(tr._("Loaded ERP import definition type is not defined!"));
        }
        // The mode must be stored before ApplyConfiguration runs, because overrides read it
        // through GetMode.
        SetMode(direction);
        ApplyConfiguration(config, vars);
    }

    protected abstract void ApplyConfiguration(IConfig config, EvaluationVars vars);
}
/// <summary>
/// Accepts only import definitions; an export type throws, though LoadMode has already stored the
/// mode by then.
/// </summary>
internal sealed class ModeRequirement : ImportModeBase
{
    public ModeRequirement()
    {
    }

    protected override void ApplyConfiguration(IConfig config, EvaluationVars vars)
    {
        if (GetMode() != ProcessMode.Import)
        {
            throw new Exception(tr._("Only ERP import is supported!"));
        }
    }
}
/// <summary>
/// Configure must run before Attach, since Attach connects and authenticates with the values
/// Configure stored.
/// </summary>
internal sealed class MailServerSettings : MailConnectionBase
{
    private string serverAddress;
    private int port;
    private bool useSsl;
    private string userName;
    private string password;

    public MailServerSettings()
    {
    }

    /// <summary>
    /// The server address doubles as the provider name and is the host passed to Connect.
    /// </summary>
    public override string GetProviderName()
    {
        return serverAddress;
    }

    public int GetPort()
    {
        return port;
    }

    public void SetPort(int value)
    {
        port = value;
    }

    public bool GetUseSsl()
    {
        return useSsl;
    }

    public void SetUseSsl(bool value)
    {
        useSsl = value;
    }

    public string GetUserName()
    {
        return userName;
    }

    public void SetUserName(string value)
    {
        userName = value;
    }

    public string GetPassword()
    {
        return password;
    }

    public void SetPassword(string value)
    {
        password = value;
    }

    public override void Configure(IConfig config, ContextFlags flags)
    {
        // The address is stored before validation, so a later failing check still leaves it set
        // while the other fields keep their old values.
        serverAddress = config.GetStringSetting("mail_server_address", string.Empty);
        if (string.IsNullOrEmpty(serverAddress))
        {
            throw new Exception(tr._("Mail server address setting is required for EMailBank import"));
        }
        // SSL defaults to on, and the port default comes from ResolvePort given the context flags
        // and the SSL choice; an explicit mail_server_port overrides it.
        bool boolSetting = config.GetBoolSetting("mail_server_use_ssl", true);
        int intSetting = config.GetIntSetting("mail_server_port", ResolvePort(flags, boolSetting));
        string stringSetting = config.GetStringSetting("mail_server_user", string.Empty);
        if (string.IsNullOrEmpty(stringSetting))
        {
            throw new Exception(tr._("E-Mail account user must be set!"));
        }
        string stringSetting2 = config.GetStringSetting("mail_server_password", string.Empty);
        if (string.IsNullOrEmpty(stringSetting2))
        {
            throw new Exception(tr._("Mail server password setting is required for EMailBank import"));
        }
        ProviderRegistry.ApplyDefaultSetting(config, "mail_server_password");
        // The remaining values are stored only once every required setting has passed its check.
        SetPort(intSetting);
        SetUseSsl(boolSetting);
        SetUserName(stringSetting);
        SetPassword(stringSetting2);
    }

    /// <summary>
    /// Each failure is logged in full, then rethrown as a new exception with only the translated
    /// message and no inner exception.
    /// </summary>
    public override void Attach(MailService client)
    {
        try
        {
            Logging.WriteInfo("EMailBank: Connecting to Server={0} Port={1} UseSsl={2}", GetProviderName(), GetPort(), GetUseSsl());
            client.Connect(GetProviderName(), GetPort(), GetUseSsl());
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
            throw new Exception(tr._("E-Mail Importer Connection to the Mail Server failed!"));
        }
        // XOAUTH2 is dropped from the mechanisms the server offered on Connect, so that
        // Authenticate uses the configured user name and password.
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        try
        {
            client.Authenticate(GetUserName(), GetPassword());
        }
        catch (Exception ex2)
        {
            Logging.WriteException(ex2);
            throw new Exception(tr._("E-Mail Importer Authentication failed!"));
        }
    }
}
