/*
 * Entry point that loads configuration and logging and registers two expression functions. It then
 * runs install, uninstall or service processing through a ProviderRegistry, or hands control to
 * ApplicationStarter. RegisterFunctions must run first, because it sets the static Config that
 * Setup passes to each ProviderRegistry and it computes the client id. In configuration mode a
 * given /c path is checked first; after ApplicationStarter returns, it is written into the
 * installed service's ImagePath so the service starts with that file.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal sealed class Program {
    #region Properties
    static IConfig Config { get; set; }
    static bool IsService { get; set; }

    public static IConfig GetConfig() {
        return Config;
    }

    public static bool IsServiceMode() {
        return IsService;
    }
    #endregion

    #region Private Methods
    static void PrintUsage() {
        Console.WriteLine("Usage: {0} <Command or configuration> [/s]", Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
        Console.WriteLine();
        Console.WriteLine("  Command:");
        Console.WriteLine("    Install        installs the application as Windows service");
        Console.WriteLine("    Uninstall      removes the application from the service control");
        Console.WriteLine("  Configuration:");
        Console.WriteLine("    /c [filepath]  runs as console application using the configuration [filepath]");
        Console.WriteLine("  Additional:");
        Console.WriteLine("    /s             run as service");
        Console.WriteLine();
        Console.WriteLine("  If no command or configuration is given application will try to load configuration from application or service folder.");
        Console.WriteLine("  If /s is given it will run as service, otherwise as console application.");
        Console.WriteLine();
    }

    /// <summary>
    /// Returns 4 when setup fails. Commands are checked in the order install, uninstall, s, so when
    /// several are given the first one wins.
    /// </summary>
    static int Main(string[] args) {
        try {
            RegisterFunctions();
            Logging.WriteInfo(UtilityFunctions.AppInfoHeader);
        }
        catch (Exception ex) {
            Logging.WriteError("Error while registering expression functions or logging header", ex);
            return 4;
        }

        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("install")) {
            IsService = false;
            return Setup().ProcessJobs(true, false);
        }
        else if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("uninstall")) {
            IsService = false;
            return Setup().ProcessJobs(true, true);
        }
        else if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("s")) {
            IsService = true;
            return Setup().ProcessJobs(true, true);
        }
        else {
            return ConfigMode();
        }
    }

    static ProviderRegistry Setup() {
        return new ProviderRegistry(Config);
    }

    /// <summary>
    /// Returns 4 if a given /c file is missing or fails to load. /d alone passes with an empty
    /// path, which makes LogConfigPath do nothing.
    /// </summary>
    static int ConfigMode() {
        string configFilePath = string.Empty;

        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("d") ||
            Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("c")) {
            try {
                configFilePath = CheckValidConfigPath();
            }
            catch (FileNotFoundException fex) {
                Logging.WriteError("File not Found:", fex);
                return 4;
            }
            catch (Exception ex) {
                Logging.WriteError("Error testing parameters c/p:", ex);
                return 4;
            }
        }

        // Set to true on this path whatever switches were given.
        IsService = true;

        ApplicationStarter.Run(Setup, PrintUsage, null);
        LogConfigPath(configFilePath);
        return 0;
    }

    /// <summary>
    /// Returns empty when /c is absent, otherwise the full path.
    /// </summary>
    static string CheckValidConfigPath() {
        if (!Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("c")) {
            return string.Empty;
        }

        string configPath = Path.GetFullPath(Singleton<CommandLine, CommandLine>.Instance["c"]);
        if (!File.Exists(configPath)) {
            throw new FileNotFoundException("Configuration file not found", configPath);
        }

        // Check syntax
        new XmlConfig(configPath, 30);
        // The XmlConfig built above is discarded. Only an exception from loading matters, and
        // ConfigMode maps it to exit code 4.
        return configPath;
    }

    static void LogConfigPath(string configFilePath) {
        // The registry is touched only when the service is installed and a /c path was checked.
        if (!WindowsServiceInstaller.IsServiceInstalled() || string.IsNullOrEmpty(configFilePath)) {
            return;
        }

        ServiceNameAttribute att = ServiceNameAttribute.GetServiceNameAttribute();
        string serviceName = att?.ServiceName;
        // Holds the assembly's file path, not a folder, so ImagePath becomes the quoted assembly
        // path followed by /s /c and the quoted config path.
        string currentFolder = Assembly.GetExecutingAssembly().Location;

        string imagePath = $"\"{currentFolder}\" /s /c \"{configFilePath}\"";

        if (string.IsNullOrWhiteSpace(serviceName)) {
            Logging.WriteError("Service name attribute not found, ensure ProjectInstaller.cs contains a [ServiceName()] atribute above the class definition");
        }
        else {
            try {
                // Writes under HKEY_LOCAL_MACHINE, which needs registry write access. A failure is
                // logged and not rethrown, so ConfigMode still returns 0.
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + serviceName,
                    "ImagePath", imagePath);
            }
            catch (Exception ex) {
                Logging.WriteError("Error updating Windows registry entry", ex);
            }
        }
    }

    /// <summary>
    /// Also loads Config and sets up logging. Config comes from the /c file first, then from the
    /// newest config file next to the executable, and last from an XmlConfig built without a path.
    /// </summary>
    static void RegisterFunctions() {
        ExpressionFunction.RegisterFunction("ToJsonString", ToJsonString, 1, 1);
        ExpressionFunction.RegisterFunction("ToXmlEncoded", ToXmlEncoded, 1, 1);

        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified("c")) {
            Config = new XmlConfig(Singleton<CommandLine, CommandLine>.Instance["c"], 30);
        }
        else if (WindowsServiceInstaller.IsServiceInstalled() && !Environment.UserInteractive) {
            string p = Singleton<CommandLine, CommandLine>.Instance["c"];
            if (!string.IsNullOrWhiteSpace(p)) {
                Config = new XmlConfig(p, 30);
            }
        }

        if (Config == null) {
            string arsConfigPath = FindArsConfig();
            if (!string.IsNullOrEmpty(arsConfigPath)) {
                Config = new XmlConfig(arsConfigPath, 30);
            }
            else {
                Config = new XmlConfig(30);
            }
        }

        // Until the file listener is added at the end, only the console listener is active, so the
        // log-path warning below reaches only the console.
        Logging.Listeners.Clear();

        // Log to console
        SimpleConsoleTraceListener sctl = new SimpleConsoleTraceListener();
        Logging.Listeners.Add(sctl);

        // Log to disk
        AppTraceListener atl = new AppTraceListener {
            ReportWriteErrors = ErrorReporting.Windows
        };
        if (Config.HasSetting(Constants.CFGPARAM_LOGPATH)) {
            atl.LogPath = Config.GetStringSetting(Constants.CFGPARAM_LOGPATH);
        }
        else {
            Logging.WriteWarn("No log path specified, using temp path");
            atl.LogPath = Path.GetTempPath();
        }

        // Runs after Config is final, since the client id may come from it.
        DetectIdFromConfig(Config);

        CKTraceFilter ctlf = new CKTraceFilter {
            AndAboveEventMask = SourceLevels.Verbose
        };
        atl.Filter = ctlf;
        Logging.Listeners.Add(atl);
    }

    /// <summary>
    /// Serializes the argument's string form as a JSON string and strips the surrounding quotes,
    /// leaving only the escaped content; for example, a newline becomes a backslash followed by n.
    /// A null argument serializes to null and comes back as the text null.
    /// </summary>
    static object ToJsonString(object[] arguments) {
        try {
            return (System.Text.Json.JsonSerializer.Serialize(arguments[0]?.ToString()) ?? string.Empty).Trim('\"');
        }
        catch (Exception ex) {
            throw new ExpressionException("Unable to convert to Json: " + ex.Message, ex);
        }
    }

    static object ToXmlEncoded(object[] arguments) {
        try {
            var xmlComment = arguments[0]?.ToString();
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(xmlComment)) {
                return xmlComment;
            }

            var xElement = new System.Xml.Linq.XElement("xml");
            // Setting Value makes XElement escape the text. The text node's ToString returns the
            // XML-encoded form. Example: a<b becomes a&lt;b.
            xElement.Value = xmlComment;
            return xElement.LastNode.ToString();
        }
        catch (Exception ex) {
            throw new ExpressionException("Unable to convert to Json: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Picks whichever of the service config and the plain config next to the calling assembly was
    /// written last. When both have the same time the service config wins, and an empty result
    /// means neither file exists.
    /// </summary>
    static string FindArsConfig() {
        string exePath = (System.IO.Path.GetDirectoryName(new System.Uri(Assembly.GetCallingAssembly().CodeBase).LocalPath));

        DateTime newestDateTime = DateTime.MinValue;
        string arsPath = string.Empty;
        CheckFile(exePath, Constants.DMSIMPORTER_SERVICE_CONFIG, ref newestDateTime, ref arsPath);
        CheckFile(exePath, Constants.DMSIMPORTER_CONFIG, ref newestDateTime, ref arsPath);

        return arsPath;
    }

    /// <summary>
    /// Updates the refs only for a file that exists and is strictly newer than the best so far.
    /// </summary>
    static void CheckFile(string exePath, string name, ref DateTime newestDateTime, ref string arsPath) {
        name = Path.Combine(exePath, name);
        if (File.Exists(name)) {
            DateTime writeTime = File.GetLastWriteTime(name);
            if (writeTime > newestDateTime) {
                newestDateTime = writeTime;
                arsPath = name;
            }
        }
    }

    /// <summary>
    /// The ars Identifier is determined by a special string created from the Application Data folder
    /// </summary>
    static string ClientID { get; set; }

    /// <summary>
    /// Null until DetectIdFromConfig has run inside RegisterFunctions.
    /// </summary>
    internal static string GetConfigHash() {
        return ClientID;
    }

    /// <summary>
    /// Retrieve the client id string from configuration.
    /// If not present compute it from the value stored in the application data folder or from a default value
    /// </summary>
    static void DetectIdFromConfig(IConfig config) {
        // First try to load clientid from config
        string id = config.GetStringSetting(Constants.CFGPARAM_CLIENTID, string.Empty);
        // A configured id is used as given; only the fallback values are hashed.
        if (string.IsNullOrEmpty(id)) {
            // Otherwise compute it from the stored value or from the default value
            string computedIdString = ComputedId();
            if (string.IsNullOrEmpty(computedIdString)) {
                computedIdString = DefaultId();
            }

            id = ComputeClientIdFromComputedId(computedIdString);
        }
        ClientID = id;
    }

    static string ComputeClientIdFromComputedId(string computedIdString) {
        // CRC32 of the UTF-8 bytes as eight uppercase hex digits, so every computed id has the
        // same length.
        return CRC32.Compute(System.Text.Encoding.UTF8.GetBytes(computedIdString)).ToString("X8");
    }

    /// <summary>
    /// The value is read from the ini file in the application data folder on each call.
    ///
    /// It is used to compute the clients unique identifier
    /// </summary>
    static string ComputedId() {
        string result = string.Empty;

        // Read the value that is set during install
        try {
            // The ini file lies under the user's ApplicationData in company and app-name folders.
            // The value is the key named after the same constant in section c. Any read error is
            // logged and yields empty, which sends the caller to DefaultId.
            IniConfig renlarelIni = new IniConfig(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar +
                                                        UtilityFunctions.ApplicationCompany + Path.DirectorySeparatorChar +
                                                        CommandLine.AppBaseName + Path.DirectorySeparatorChar +
                                                        Constants.CFGPARAM_COMPUARSFOLDER + ".ini");
            if (renlarelIni.Sections.HasSection("c")) {
                IniConfig.ConfigSection section = renlarelIni.Sections["c"];
                if (section.HasValue(Constants.CFGPARAM_COMPUARSFOLDER)) {
                    result = section[Constants.CFGPARAM_COMPUARSFOLDER].Value;
                }
            }
        }
        catch (Exception ex) {
            Logging.WriteException(ex);
        }

        return result;
    }

    /// <summary>
    /// Returns a default value since this is a tool the has no config file that is installed
    /// if no config file is given during install
    /// </summary>
    static string DefaultId() {
        // A fixed fallback, so every install with no configured or stored id gets the same hashed
        // id.
        return "COMPUDMSSERVICE";
    }
    #endregion
}
