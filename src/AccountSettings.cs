/// <summary>
/// This defines the configuration entity fields.
/// </summary>
internal sealed class AccountSettings
{
    /// <summary>
    /// Holds the RelativeDateRule given to SetSettings; GetSettings returns that value, which keeps
    /// its type's default until SetSettings is called.
    /// </summary>
    private RelativeDateRule _settings;
    private string _host;
    private string _username;
    /// <summary>
    /// The SSL flag and the certificate-verification flag are stored independently; nothing here
    /// requires one to be set when the other is.
    /// </summary>
    private bool _useSsl;
    private bool _verifyCertificate;
    private bool _deleteAfterRead;
    private bool _skipEmpty;
    /// <summary>
    /// The password is kept as the plain string passed to SetPassword and is returned unchanged by
    /// GetPassword.
    /// </summary>
    private string _password;
    private bool _enabled;
    private string _folder;

    /// <summary>
    /// The constructor sets nothing, so every string field stays null and every flag stays false
    /// until its setter runs; callers must fill in the values they need.
    /// </summary>
    public AccountSettings()
    {
    }

    public RelativeDateRule GetSettings()
    {
        return _settings;
    }

    internal void SetSettings(RelativeDateRule value)
    {
        _settings = value;
    }

    public string GetHost()
    {
        return _host;
    }

    internal void SetHost(string value)
    {
        _host = value;
    }

    public string GetUsername()
    {
        return _username;
    }

    internal void SetUsername(string value)
    {
        _username = value;
    }

    public bool GetUseSsl()
    {
        return _useSsl;
    }

    internal void SetUseSsl(bool value)
    {
        _useSsl = value;
    }

    public bool GetVerifyCertificate()
    {
        return _verifyCertificate;
    }

    internal void SetVerifyCertificate(bool value)
    {
        _verifyCertificate = value;
    }

    public bool GetDeleteAfterRead()
    {
        return _deleteAfterRead;
    }

    internal void SetDeleteAfterRead(bool value)
    {
        _deleteAfterRead = value;
    }

    public bool GetSkipEmpty()
    {
        return _skipEmpty;
    }

    internal void SetSkipEmpty(bool value)
    {
        _skipEmpty = value;
    }

    public string GetPassword()
    {
        return _password;
    }

    internal void SetPassword(string value)
    {
        _password = value;
    }

    /// <summary>
    /// The enabled flag is read through IsEnabled instead of a Get accessor; it stays false until
    /// SetEnabled(true) is called.
    /// </summary>
    public bool IsEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool value)
    {
        _enabled = value;
    }

    public string GetFolder()
    {
        return _folder;
    }

    public void SetFolder(string value)
    {
        _folder = value;
    }
}
