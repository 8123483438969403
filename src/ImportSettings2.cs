using MelnoTec.Common;
using MelnoTec.Common.Expression;
using System;
using System.Linq;

/// <summary>
/// Konfigurationsdaten für den Nachrichtenimport
/// </summary>
internal sealed class ImportSettings2
{

    /// <summary>
    /// The first entry doubles as the default protocol, both for the field initialiser and for a
    /// missing protocol setting in Create.
    /// </summary>
    static readonly string[] ValidProtocols = { ResourceText.GetString(1071979773), ResourceText.GetString(1071979735), ResourceText.GetString(1071979752) };

    /// <summary>
    /// E-Mail-Server Addresse
    /// </summary>
    string hostName;

    /// <summary>
    /// E-Mail-Accountname
    /// </summary>
    string login;

    /// <summary>
    /// E-Mail-Nachrichten auf dem Mailserver löschen
    /// </summary>
    bool upload;

    /// <summary>
    /// E-Mail-Nachricht auch als Dokument mit übertragen,
    /// falls keine Anhänge vorhanden sind
    /// </summary>
    bool handleMessageBodyAsDocument;

    /// <summary>
    /// Versuch mit der Verwendung von OAuth2 Authentifizierung 
    /// unabhängig von der Verwendung der Anhangsversuche
    /// </summary>
    bool useOAuth2;

    /// <summary>
    /// Übertragung der Anhangsversuche anstatt 
    /// der Dokumente mit den normalen Anhängen
    /// </summary>
    bool uploadRemainingAttachments;

    /// <summary>
    /// Verwendung von Anhangsversuchen
    /// </summary>
    bool useAttachmentAttempts;

    /// <summary>
    /// Verwendetes Email-Protokoll
    /// </summary>
    string protocol = ValidProtocols[0];

    /// <summary>
    /// Mail-Account Passwort
    /// </summary>
    string password;

    /// <summary>
    /// Versuchseinstellungen für den Upload
    /// </summary>
    RelativeDateRule uploadRetryHandling;

    internal ImportSettings2()
    {
    }

    /// <summary>
    /// E-Mail-Server Addresse
    /// </summary>
    public string GetConnectionHost()
    {
        return hostName;
    }

    /// <summary>
    /// E-Mail-Accountname
    /// </summary>
    public string GetFolderPath()
    {
        return login;
    }

    /// <summary>
    /// Setzt den E-Mail-Accountnamen
    /// </summary>
    /// <param name="value">E-Mail-Accountname</param>
    public void SetFolderPath(string value)
    {
        login = value;
    }

    /// <summary>
    /// E-Mail-Nachrichten auf dem Mailserver löschen
    /// </summary>
    public bool GetIsEnabled()
    {
        return upload;
    }

    /// <summary>
    /// E-Mail-Nachricht auch als Dokument mit übertragen,
    /// falls keine Anhänge vorhanden sind
    /// </summary>
    public bool GetUseSsl()
    {
        return handleMessageBodyAsDocument;
    }

    /// <summary>
    /// Versuch mit der Verwendung von OAuth2 Authentifizierung 
    /// unabhängig von der Verwendung der Anhangsversuche
    /// </summary>
    public bool GetAllowOverwrite()
    {
        return useOAuth2;
    }

    /// <summary>
    /// Übertragung der Anhangsversuche anstatt 
    /// der Dokumente mit den normalen Anhängen
    /// </summary>
    public bool GetSkipExisting()
    {
        return uploadRemainingAttachments;
    }

    /// <summary>
    /// Verwendung von Anhangsversuchen
    /// </summary>
    public bool GetRequireDatabase()
    {
        return useAttachmentAttempts;
    }

    /// <summary>
    /// Verwendetes Email-Protokoll
    /// </summary>
    public string GetMode()
    {
        return protocol;
    }

    /// <summary>
    /// Mail-Account Passwort
    /// </summary>
    public string GetFilter()
    {
        return password;
    }

    /// <summary>
    /// Versuchseinstellungen für den Upload
    /// </summary>
    public RelativeDateRule GetCacheOptions()
    {
        return uploadRetryHandling;
    }

    /// <summary>
    /// Erstellt ein neues Konfigurations-Objekt aus der Konfiguration
    /// </summary>
    /// <param name="config">Konfigurationsdaten</param>
    /// <param name="vars">Platzhaltervariablen</param>
    internal static ImportSettings2 Create(IConfig config, EvaluationVars vars)
    {

        // Without the host setting no settings object is built; the caller gets null after the
        // error is logged.
        if (!config.HasSetting(ResourceText.GetString(1071986367)))
        {
            Logging.WriteError(ResourceText.GetString(1072003311));
            return null;
        }

        // CheckProtocol trims and lower-cases the value, so a configured protocol that differs
        // only in case or surrounding spaces still matches; anything outside ValidProtocols aborts
        // the load.
        var protocol = CheckProtocol(config.GetStringSetting(ResourceText.GetString(1072003856), ValidProtocols[0]));
        if (string.IsNullOrEmpty(protocol))
        {
            Logging.WriteError(ResourceText.GetString(1072003894));
            return null;
        }

        var attempt = config.GetBoolSetting(ResourceText.GetString(1072004005), false);
        var useUpload = config.GetBoolSetting(ResourceText.GetString(1072004018), false);
        // Enabling the attempt-based upload requires the OAuth2 flag too; the combination "upload
        // on, attempt off" is rejected rather than silently corrected.
        if (useUpload && !attempt)
        {
            Logging.WriteError(ResourceText.GetString(1072004035));
            return null;
        }
        var upload = config.GetBoolSetting(ResourceText.GetString(1072003619), false);

        // Stays null when the upload option is off, so GetCacheOptions returns null in that case.
        RelativeDateRule uploadParameter = null;
        if (useUpload)
        {
            // An upload section that is missing or yields neither an expression nor a positive
            // offset counts as misconfigured and stops the whole load.
            uploadParameter = GetRetryParameters(config, ResourceText.GetString(1072003636));
            if (uploadParameter == null)
            {
                Logging.WriteError(ResourceText.GetString(1072003678));
                return null;
            }
        }

        // Both flags are published to the placeholder variables before the object is built, so
        // later expressions can refer to them.
        HelperExtensions.SetVar(vars, ResourceText.GetString(1072004005), attempt);
        HelperExtensions.SetVar(vars, ResourceText.GetString(1072004018), useUpload);

        var result = new ImportSettings2();
        // Read without a default; this key was checked for presence at the start.
        result.hostName = config.GetStringSetting(ResourceText.GetString(1071986367));
        result.login = config.GetStringSetting(ResourceText.GetString(1072003712), string.Empty);
        result.upload = config.GetBoolSetting(ResourceText.GetString(1072003731), false);
        result.handleMessageBodyAsDocument = config.GetBoolSetting(ResourceText.GetString(1072003768), false);
        result.useOAuth2 = attempt;
        result.useAttachmentAttempts = useUpload;
        result.uploadRemainingAttachments = upload;
        result.protocol = protocol;
        result.password = config.GetStringSetting(ResourceText.GetString(1072003781), string.Empty);
        result.uploadRetryHandling = uploadParameter;
        return result;
    }

    /// <summary>
    /// Liest Parameter einer Konfigurationssektion
    /// </summary>
    /// <param name="config">Konfigurationssektion</param>
    /// <param name="sectionName">Sektionsname</param>
    /// <returns>Attenmpt Konfiguration</returns>
    static RelativeDateRule GetRetryParameters(IConfig config, string sectionName)
    {
        if (config.HasSection(sectionName))
        {
            var section = config.GetSection(sectionName);
            var parameter = new RelativeDateRule();
            if (section.HasSetting(ResourceText.GetString(1072003799)))
            {
                parameter.SetExpression(section.GetStringSetting(ResourceText.GetString(1072003799)));
            }
            // Negative offsets are clamped to 0, so for example a day offset of -3 counts as no
            // day offset at all.
            parameter.SetDayOffset(Math.Max(section.GetIntSetting(ResourceText.GetString(1072003818), 0), 0));
            parameter.SetMonthOffset(Math.Max(section.GetIntSetting(ResourceText.GetString(1072003809), 0), 0));
            parameter.SetYearOffset(Math.Max(section.GetIntSetting(ResourceText.GetString(1072003826), 0), 0));
            // A rule with an empty expression and all offsets at 0 is treated as absent and yields
            // null.
            if (!string.IsNullOrEmpty(parameter.GetExpression()) || parameter.GetDayOffset() > 0 || parameter.GetMonthOffset() > 0 || parameter.GetYearOffset() > 0)
            {
                return parameter;
            }
        }
        return null;
    }

    private static string CheckProtocol(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Only the trimmed lower-case form is returned and stored, so callers always see the
        // normalised spelling.
        var proto = value.Trim().ToLower();
        if (ValidProtocols.Any(p => p.Equals(proto)))
        {
            return proto;
        }
        return null;
    }
}
