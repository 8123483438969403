/*
 * Holds the connection settings (target URI, session ID, whether to attach credentials, user name,
 * password and token) that both implemented interfaces read through get-only properties. Each
 * value is written only through its matching Set method, so a new object has null strings and
 * false until it is filled field by field and handed on as either interface.
 */
using MelnoTec.ERP.Connection.ServerConnection;
using MelnoTec.ERP.Connection.ServerREST;

internal sealed class ConnectionInfo : IERPServerConnectionInfo, IERPServerRESTConnectionInfo
{
    private string connectionUri;
    private string sessionID;
    private bool addCredentials;
    private string userName;
    private string password;
    private string token;

    public ConnectionInfo()
    {
    }

    public string ConnectionUri
    {
        get
        {
            return connectionUri;
        }
    }

    public void SetConnectionUri(string value)
    {
        connectionUri = value;
    }

    public string SessionID
    {
        get
        {
            return sessionID;
        }
    }

    public void SetSessionId(string value)
    {
        sessionID = value;
    }

    /// <summary>
    /// SetAddCredentials is independent of SetUserName and SetPassword, so a true flag does not
    /// mean that a user name or password was ever set.
    /// </summary>
    public bool AddCredentials
    {
        get
        {
            return addCredentials;
        }
    }

    public void SetAddCredentials(bool value)
    {
        addCredentials = value;
    }

    public string UserName
    {
        get
        {
            return userName;
        }
    }

    public void SetUserName(string value)
    {
        userName = value;
    }

    public string Password
    {
        get
        {
            return password;
        }
    }

    public void SetPassword(string value)
    {
        password = value;
    }

    public string Token
    {
        get
        {
            return token;
        }
    }

    public void SetToken(string value)
    {
        token = value;
    }
}
