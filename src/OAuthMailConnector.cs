/*
 * Connects a MailKit mail service to a server and authenticates it with an OAuth2 access token
 * obtained through MSAL. Configure must run first: it reads the host, SSL and port settings,
 * validates the chosen authentication flow and the credentials that flow needs, and keeps the
 * configuration and protocol flags for later. Attach then builds a public or confidential MSAL
 * client, derives the scopes, acquires a token by the chosen flow, connects, and finally
 * authenticates with the token over SASL. The MSAL user token cache is kept as a base64 string in
 * one configuration setting through the load and save callbacks.
 */
using MailKit;
using MailKit.Security;
using Microsoft.Identity.Client;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using MelnoTec.Common;
using System.Collections.Generic;
using System.Linq;

internal sealed class OAuthMailConnector : MailConnectionBase
{
    private string server;
    /// <summary>
    /// Kept from Configure so that Attach and the token cache callbacks can read scopes and read or
    /// write the stored cache.
    /// </summary>
    private IConfig config;
    /// <summary>
    /// Protocol flags from Configure; they pick the default port and, for public flows with no
    /// configured scopes, which protocol scopes are requested.
    /// </summary>
    private ContextFlags flags;
    private string tenantId;
    private string clientId;
    private string clientSecret;
    /// <summary>
    /// Used as the certificate file path when the confidential flow has no client secret.
    /// </summary>
    private string certificateName;
    private string certificatePassword;
    /// <summary>
    /// After Configure this holds one of five allowed flow names, and every branch in Configure and
    /// Attach compares against it.
    /// </summary>
    private string authenticationFlow;
    private int port;
    private bool useSsl;
    private string userName;
    private string password;

    /// <summary>
    /// The configured server host serves as the provider name and is the host Attach connects to.
    /// </summary>
    public override string GetProviderName()
    {
        return this.server;
    }

    public int GetPort()
    {
        return this.port;
    }

    public void SetPort(int value)
    {
        this.port = value;
    }

    public bool GetUseSsl()
    {
        return this.useSsl;
    }

    public void SetUseSsl(bool value)
    {
        this.useSsl = value;
    }

    public string GetUserName()
    {
        return this.userName;
    }

    public void SetUserName(string value)
    {
        this.userName = value;
    }

    public string GetPassword()
    {
        return this.password;
    }

    public void SetPassword(string value)
    {
        this.password = value;
    }

    /// <summary>
    /// Stores the config and flags, then reads and validates the settings of the selected flow; any
    /// missing required value throws a translated exception before Attach can run.
    /// </summary>
    public override void Configure(IConfig config, ContextFlags flags)
    {
        this.config = config;
        this.flags = flags;
        this.server = config.GetStringSettingNonEmpty(ResourceText.GetString(1071983944), ResourceText.GetString(1071982047));
        // An empty resolved host stops configuration here, before any other setting is read.
        if (string.IsNullOrEmpty(this.server))
        {
            throw new Exception(tr._(ResourceText.GetString(1071983967)));
        }
        // SSL defaults to on and must be set before the port, because the port default is computed
        // from the protocol flags and the SSL choice.
        this.SetUseSsl(config.GetBoolSetting(ResourceText.GetString(1071984014), true));
        this.SetPort(config.GetIntSetting(ResourceText.GetString(1071984003), ResolvePort(flags, this.GetUseSsl())));
        // Allowed flow names; the first is also the default when no flow is configured, and any
        // other value is rejected with that value named in the message.
        string[] array = new string[]
        {
            ResourceText.GetString(1071982051),
            ResourceText.GetString(1071988489),
            ResourceText.GetString(1071982065),
            ResourceText.GetString(1071981572),
            ResourceText.GetString(1071981590)
        };
        this.authenticationFlow = config.GetStringSetting(ResourceText.GetString(1071981611), ResourceText.GetString(1071982051));
        if (!array.Contains(this.authenticationFlow))
        {
            throw new Exception(tr._(ResourceText.GetString(1071981625), new object[]
            {
                this.authenticationFlow
            }));
        }
        // Username-and-password flow: both credentials are required, while the client and tenant
        // IDs may fall back to defaults.
        if (this.authenticationFlow == ResourceText.GetString(1071988489))
        {
            this.SetUserName(config.GetStringSetting(ResourceText.GetString(1071984022), string.Empty));
            if (string.IsNullOrEmpty(this.GetUserName()))
            {
                throw new Exception(tr._(ResourceText.GetString(1071984041)));
            }
            this.SetPassword(config.GetStringSetting(ResourceText.GetString(1071988489), string.Empty));
            if (string.IsNullOrEmpty(this.GetPassword()))
            {
                throw new Exception(tr._(ResourceText.GetString(1071984105)));
            }
            if (!string.IsNullOrEmpty(this.GetPassword()))
            {
                ProviderRegistry.ApplyDefaultSetting(config, ResourceText.GetString(1071988489));
            }
            this.clientId = config.GetStringSettingNonEmpty(ResourceText.GetString(1071981714), ResourceText.GetString(1071981730));
            this.tenantId = config.GetStringSettingNonEmpty(ResourceText.GetString(1071981785), ResourceText.GetString(1071981801));
            return;
        }
        // Confidential-client flow: the client ID and tenant have no defaults and must be set, at
        // least one of a client secret or a certificate name is needed, and the certificate
        // password is optional.
        if (this.authenticationFlow == ResourceText.GetString(1071981590))
        {
            this.clientId = config.GetStringSetting(ResourceText.GetString(1071981714));
            if (string.IsNullOrEmpty(this.clientId))
            {
                throw new Exception(tr._(ResourceText.GetString(1071981818)));
            }
            this.clientSecret = config.GetStringSetting(ResourceText.GetString(1071982415));
            this.certificateName = config.GetStringSetting(ResourceText.GetString(1071982427));
            this.certificatePassword = config.GetStringSetting(ResourceText.GetString(1071982441));
            if (string.IsNullOrEmpty(this.clientSecret) && string.IsNullOrEmpty(this.certificateName))
            {
                throw new Exception(tr._(ResourceText.GetString(1071982476)));
            }
            // A username is required here because Attach uses it as the SASL user for this flow
            // instead of an account taken from the token.
            this.SetUserName(config.GetStringSetting(ResourceText.GetString(1071984022), string.Empty));
            if (string.IsNullOrEmpty(this.GetUserName()))
            {
                throw new Exception(tr._(ResourceText.GetString(1071982581)));
            }
            ProviderRegistry.ApplyDefaultSetting(config, ResourceText.GetString(1071982415));
            ProviderRegistry.ApplyDefaultSetting(config, ResourceText.GetString(1071982441));
            this.tenantId = config.GetStringSetting(ResourceText.GetString(1071981785));
            if (string.IsNullOrEmpty(this.tenantId))
            {
                throw new Exception(tr._(ResourceText.GetString(1071982154)));
            }
            return;
        }
        else
        {
            // The interactive, device-code and integrated Windows flows need only the client and
            // tenant IDs, each of which may fall back to a default.
            this.clientId = config.GetStringSettingNonEmpty(ResourceText.GetString(1071981714), ResourceText.GetString(1071981730));
            this.tenantId = config.GetStringSettingNonEmpty(ResourceText.GetString(1071981785), ResourceText.GetString(1071981801));
            return;
        }
    }

    /// <summary>
    /// Must follow Configure, which sets the flow, IDs and config used here. Token acquisition,
    /// connecting and authenticating each sit in their own try block; an error in any of them is
    /// logged and rethrown as a translated exception, and only the token step passes the original
    /// on as the inner exception.
    /// </summary>
    public override void Attach(MailService client)
    {
        IClientApplicationBase clientApp;
        List<string> scopes;
        AuthenticationResult result = null;
        // The confidential flow builds a confidential client from the client secret when one is
        // set, otherwise from the certificate file and its password.
        if (this.authenticationFlow == ResourceText.GetString(1071981590))
        {
            ConfidentialClientApplicationOptions options = new ConfidentialClientApplicationOptions
            {
                ClientId = this.clientId,
                TenantId = this.tenantId,
                RedirectUri = ResourceText.GetString(1071982235)
            };
            ConfidentialClientApplicationBuilder confidentialClientApplicationBuilder = ConfidentialClientApplicationBuilder.CreateWithApplicationOptions(options);
            if (!string.IsNullOrEmpty(this.clientSecret))
            {
                confidentialClientApplicationBuilder.WithClientSecret(this.clientSecret);
            }
            else
            {
                // certificateName is loaded as a certificate file path together with
                // certificatePassword.
                X509Certificate2 certificate = new X509Certificate2(this.certificateName, this.certificatePassword);
                confidentialClientApplicationBuilder.WithCertificate(certificate);
            }
            clientApp = confidentialClientApplicationBuilder.Build();
            clientApp.UserTokenCache.SetBeforeAccess(new TokenCacheCallback(this.LoadTokenCache));
            clientApp.UserTokenCache.SetAfterAccess(new TokenCacheCallback(this.SaveTokenCache));
        }
        else
        {
            // All other flows use a public client with the same client ID, tenant and redirect
            // URI.
            PublicClientApplicationOptions options2 = new PublicClientApplicationOptions
            {
                ClientId = this.clientId,
                TenantId = this.tenantId,
                RedirectUri = ResourceText.GetString(1071982235)
            };
            PublicClientApplicationOptions options3 = options2;
            clientApp = PublicClientApplicationBuilder.CreateWithApplicationOptions(options3).Build();
        }
        // Both client kinds read and write their user token cache through this instance's
        // callbacks, so cached accounts persist between runs through the stored setting.
        clientApp.UserTokenCache.SetBeforeAccess(new TokenCacheCallback(this.LoadTokenCache));
        clientApp.UserTokenCache.SetAfterAccess(new TokenCacheCallback(this.SaveTokenCache));

        scopes = new List<string>();
        // Confidential-flow scopes come only from the configured list, or from one fixed default
        // when that setting is empty.
        if (this.authenticationFlow == ResourceText.GetString(1071981590))
        {
            string stringSetting = this.config.GetStringSetting(ResourceText.GetString(1071982294));
            if (!string.IsNullOrEmpty(stringSetting))
            {
                // The list is split on spaces, semicolons and commas with empty parts dropped, so
                // "a; b,c" yields a, b and c.
                scopes.AddRange(stringSetting.Split(new char[]
                {
                    ' ',
                    ';',
                    ','
                }, StringSplitOptions.RemoveEmptyEntries));
            }
            else
            {
                scopes.Add(ResourceText.GetString(1071982332));
            }
        }
        else
        {
            // Public flows always begin with one base scope, then add either the configured list
            // or, when none is set, one scope for each protocol flag present; with both Smtp and
            // Pop3 set, both scopes are added.
            scopes.Add(ResourceText.GetString(1071980818));
            string text = this.config.GetStringSetting(ResourceText.GetString(1071982294));
            if (!string.IsNullOrEmpty(text))
            {
                scopes.AddRange(text.Split(new char[]
                {
                    ' ',
                    ';',
                    ','
                }, StringSplitOptions.RemoveEmptyEntries));
            }
            else
            {
                if (this.flags.HasFlag(ContextFlags.Smtp))
                {
                    scopes.Add(ResourceText.GetString(1071980838));
                }
                if (this.flags.HasFlag(ContextFlags.Pop3))
                {
                    scopes.Add(ResourceText.GetString(1071980881));
                }
            }
        }
        try
        {
            // The username-and-password, integrated Windows and client-credential flows acquire a
            // token directly, blocking on the task result.
            if (this.authenticationFlow == ResourceText.GetString(1071988489))
            {
                result = ((IPublicClientApplication)clientApp).AcquireTokenByUsernamePassword(scopes, this.GetUserName(), this.GetPassword()).ExecuteAsync().Result;
            }
            else if (this.authenticationFlow == ResourceText.GetString(1071981572))
            {
                result = ((IPublicClientApplication)clientApp).AcquireTokenByIntegratedWindowsAuth(scopes).ExecuteAsync().Result;
            }
            else if (this.authenticationFlow == ResourceText.GetString(1071981590))
            {
                result = ((IConfidentialClientApplication)clientApp).AcquireTokenForClient(scopes).ExecuteAsync().Result;
            }
            else
            {
                // The interactive and device-code flows add one more scope, then first try a
                // silent token for the first cached account, if there is one.
                scopes.Add(ResourceText.GetString(1071980955));
                IAccount account = clientApp.GetAccountsAsync().Result.FirstOrDefault<IAccount>();
                if (account != null)
                {
                    try
                    {
                        result = clientApp.AcquireTokenSilent(scopes, account).ExecuteAsync().GetAwaiter().GetResult();
                    }
                    catch (MsalUiRequiredException ex)
                    {
                        Logging.WriteException(ex);
                        // When the cache cannot satisfy the request without the user, the stored
                        // cache setting is cleared and the code falls through to user sign-in with
                        // result still null.
                        this.config.SaveStringSetting(ResourceText.GetString(1071981846), null);
                    }
                }
                if (result == null)
                {
                    // User sign-in needs an interactive session, so a run without one fails here
                    // instead of waiting for input.
                    if (!Environment.UserInteractive)
                    {
                        throw new Exception(tr._(ResourceText.GetString(1071980964)));
                    }
                    if (this.authenticationFlow == ResourceText.GetString(1071982051))
                    {
                        result = ((IPublicClientApplication)clientApp).AcquireTokenInteractive(scopes).ExecuteAsync().Result;
                    }
                    else if (this.authenticationFlow == ResourceText.GetString(1071982065))
                    {
                        // Device-code flow: the callback prints the verification URL and user
                        // code, and a background loop polls the console every 10 ms so that
                        // pressing Enter cancels the pending acquisition through tokenSource.
                        CancellationTokenSource tokenSource = new CancellationTokenSource();
                        bool done = false;
                        try
                        {
                            result = Task.Run<AuthenticationResult>(async () => await ((IPublicClientApplication)clientApp).AcquireTokenWithDeviceCode(scopes, delegate(DeviceCodeResult details)
                            {
                                Console.WriteLine();
                                Console.WriteLine(tr._(ResourceText.GetString(1071981863), new object[]
                                {
                                    details.VerificationUrl,
                                    details.UserCode
                                }));
                                Console.WriteLine(tr._(ResourceText.GetString(1071981972)));
                                Task.Run(() =>
                                {
                                    while (!done)
                                    {
                                        if (Console.KeyAvailable)
                                        {
                                            if (Console.ReadKey(false).Key == ConsoleKey.Enter)
                                            {
                                                tokenSource.Cancel();
                                                return;
                                            }
                                        }
                                        Thread.Sleep(10);
                                    }
                                });
                                return Task.CompletedTask;
                            }).ExecuteAsync(tokenSource.Token)).Result;
                        }
                        finally
                        {
                            // Setting done in finally ends the polling loop once the acquisition
                            // succeeds, fails or is cancelled.
                            done = true;
                        }
                    }
                    else
                    {
                        throw new Exception(ResourceText.GetString(1071980613));
                    }
                }
            }
        }
        catch (Exception ex2)
        {
            // Any acquisition error, cancellation included, is logged and rethrown with its
            // message inside a translated text.
            Logging.WriteException(ex2);
            throw new Exception(tr._(ResourceText.GetString(1071980642), new object[]
            {
                ex2.Message
            }), ex2);
        }
        try
        {
            // The connection opens only after a token is held, so a failed sign-in never opens a
            // connection.
            Logging.WriteInfo(ResourceText.GetString(1071983677), new object[]
            {
                this.GetProviderName(),
                this.GetPort(),
                this.GetUseSsl()
            });
            client.Connect(this.GetProviderName(), this.GetPort(), this.GetUseSsl(), default(CancellationToken));
        }
        catch (Exception ex3)
        {
            Logging.WriteException(ex3);
            throw new Exception(tr._(ResourceText.GetString(1071983715)));
        }
        try
        {
            // The client-credential flow authenticates as the configured username; other flows use
            // the account name returned with the token.
            if (this.authenticationFlow == ResourceText.GetString(1071981590))
            {
                SaslMechanismOAuth2 mechanism = new SaslMechanismOAuth2(this.GetUserName(), result.AccessToken);
                client.Authenticate(mechanism, default(CancellationToken));
            }
            else
            {
                SaslMechanismOAuth2 mechanism2 = new SaslMechanismOAuth2(result.Account.Username, result.AccessToken);
                client.Authenticate(mechanism2, default(CancellationToken));
            }
        }
        catch (Exception ex4)
        {
            Logging.WriteException(ex4);
            throw new Exception(tr._(ResourceText.GetString(1071983805)));
        }
    }

    /// <summary>
    /// Before-access callback: an empty setting gives null data, and a value that is not valid
    /// base64 is logged and the stored setting cleared, so null data is passed on in that case as
    /// well.
    /// </summary>
    private void LoadTokenCache(TokenCacheNotificationArgs args)
    {
        string text = this.config.GetStringSetting(ResourceText.GetString(1071981846));
        byte[] data = null;
        try
        {
            if (!string.IsNullOrEmpty(text))
            {
                data = Convert.FromBase64String(text);
            }
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
            this.config.SaveStringSetting(ResourceText.GetString(1071981846), null);
        }
        args.TokenCache.DeserializeMsalV3(data, false);
    }

    private void SaveTokenCache(TokenCacheNotificationArgs args)
    {
        byte[] data = args.TokenCache.SerializeMsalV3();
        // An empty serialized cache is stored as null rather than as an empty base64 string.
        string text = data.Length != 0 ? Convert.ToBase64String(data) : null;
        // The cache setting is registered as encrypted before saving; if that registration fails,
        // the failure is logged and the save still goes ahead.
        ConfigDefaultSetting[] defaults = new ConfigDefaultSetting[]
        {
            new ConfigDefaultSetting
            {
                Name = ResourceText.GetString(1071981846),
                Value = string.Empty,
                Flags = ConfigValueFlag.Encrypted
            }
        };
        try
        {
            this.config.SetDefaultSettings(defaults);
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
        }
        this.config.SaveStringSetting(ResourceText.GetString(1071981846), text);
    }
}
