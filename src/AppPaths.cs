/*
 * Holds process-wide shared values: a UTF-8 encoding, four fixed timeouts, two lists of file
 * names, and two fixed-size structs laid out for native interop. GetAppDataFolder builds a
 * per-company folder under the user's roaming application-data directory, tries to create it, and
 * returns its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class AppPaths
{
    /// <summary>
    /// A UTF8Encoding built with no arguments writes no byte order mark and does not throw on
    /// invalid bytes.
    /// </summary>
    public static Encoding Utf8Encoding = new UTF8Encoding();
    /// <summary>
    /// The timeouts are declared out of size order: short is 10 s, medium 20 s, extended 30 s and
    /// long 60 s.
    /// </summary>
    public static readonly System.TimeSpan MediumTimeout = System.TimeSpan.FromSeconds(20);
    public static readonly System.TimeSpan LongTimeout = System.TimeSpan.FromSeconds(60);
    public static readonly System.TimeSpan ShortTimeout = System.TimeSpan.FromSeconds(10);
    public static readonly System.TimeSpan ExtendedTimeout = System.TimeSpan.FromSeconds(30);

    public static readonly List<string> PrimaryFilterList = new List<string>
    {
        "MelnoTec.GS.Hosting.DMS.Client.KlasseSystemvalues_x64.ServiceStarter.exe.config",
        "MelnoTec.Common.ServiceStarter.dll",
        "MelveVo.Base.Util.dll",
        "MelnoTec.Common.ServiceStarter.exe.config",
        "MelnoTec.Common.ServiceStarter.exe"
    };

    public static readonly List<string> SecondaryFilterList = new List<string>
    {
        "MelnoTec.Common.Base.dll",
        "MelveVo.Service.Base.dll",
        "MelveVoServiceStarter.exe",
        "MelnoTec.DMS.Base.dll"
    };

    /// <summary>
    /// Function returns the application data folder path of the company.
    /// </summary>
    /// <returns>returns the application data folder path.</returns>
    public static string GetAppDataFolder()
    {
        string customerName = string.Empty;

        // The company name comes from the executing assembly's AssemblyCompanyAttribute; only when
        // that attribute is absent is the built-in default name used.
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
        if (attributes.Length == 0)
        {
            customerName = "MelnoTec";
        }
        else
        {
            customerName = ((AssemblyCompanyAttribute)attributes[0]).Company;
        }

        // The path is joined with the separator character rather than Path.Combine, giving for
        // example "<roaming AppData>\<company>\<log folder resource>".
        string expandedVariable = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        expandedVariable = expandedVariable + Path.DirectorySeparatorChar + customerName;
        expandedVariable = expandedVariable + Path.DirectorySeparatorChar + MelnoTec.ERP.Util.Resources.MELVEVOLOGFOLDER;

        // A failure to create the folder is swallowed, so the returned path may not exist on disk.
        try
        {
            if (!Directory.Exists(expandedVariable))
            {
                System.IO.Directory.CreateDirectory(expandedVariable);
            }
        }
        catch (Exception)
        {
            //NoLog
        }

        return expandedVariable;
    }

    /// <summary>
    /// Size pins the unmanaged struct at 272 bytes whatever its fields add up to, and FileName is
    /// marshalled as an inline buffer of 260 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 272)]
    public struct NativeFindData
    {
        [MarshalAs(UnmanagedType.I4)]
        public uint Attributes;

        [MarshalAs(UnmanagedType.I8)]
        public Int64 FileSize;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
    }

    /// <summary>
    /// Wraps one 32-bit value in an exactly 4-byte struct for passing to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct NativeDword
    {
        [MarshalAs(UnmanagedType.I4)]
        public uint Value;
    }
}
