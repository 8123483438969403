using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MailKit;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

/// <summary>
/// Rahmen für die Anbindunge der unterschiedlichen Mailserverabrufe
/// </summary>
internal abstract class MailSenderBase
{

    /// <summary>
    /// Abrufverbindung auf den Mailserver
    /// </summary>
    MailService service = null;

    /// <summary>
    /// Verarbeitungskontext
    /// </summary>
    protected ImportModeBase Context;

    /// <summary>
    /// Liefert die Anbindung, über die die Verbindung zum Mailserver hergestellt wird
    /// </summary>
    /// <returns>Mailserveranbindung</returns>
    protected abstract MailConnectionBase CreateConnection();

    protected MailSenderBase()
    {
    }

    //
    // Konkrete Bereiche, die überschrieben werden können
    //

    /// <summary>
    /// Initialisiert alle konkreten Implementierungen
    /// </summary>
    /// <param name="config">Anwendungskonfiguration</param>
    /// <param name="vars">Erweiterungsvariablen</param>
    public void Run(IConfig config, EvaluationVars vars)
    {
        Configure(config, vars);
    }

    /// <summary>
    /// Übernimmt die Konfiguration
    /// </summary>
    /// <param name="config">Konfigurationseinstellungen</param>
    /// <param name="vars">Platzhaltervariablen</param>
    internal abstract void Configure(IConfig config, EvaluationVars vars);

    /// <summary>
    /// Liefert die Mailnachrichten von einem beliebigen Mailserver
    /// </summary>
    /// <param name="maxMessages">Maximale anzahl von Nachrichten</param>
    /// <returns>Gelesene E-mail-Nachrichten</returns>
    internal abstract IEnumerable<MailContext> ReceiveMessages(int maxMessages);

    /// <summary>
    /// Verarbeitet die empfangenen Anhänge
    /// </summary>
    /// <param name="messages">Zu verarbeitenden Nachrichten</param>
    /// <returns>Fehlercode</returns>
    internal abstract int ProcessAttachments(IEnumerable<IFailureInfo> messages);

    internal abstract void Execute();

    /// <summary>
    /// Verbindet das Objekt mit dem E-Mail-Server
    /// </summary>
    /// <param name="smtpService">Zu verbindendes Objekt</param>
    protected void Connect(MailService smtpService)
    {
        // Only certificates without any policy error are accepted; any chain or name mismatch
        // fails the connection.
        smtpService.ServerCertificateValidationCallback = ResolveSSLConnectionCallback;
        CreateConnection().Attach(smtpService);

        // The service is remembered only so Disconnect can close and dispose it later.
        this.service = smtpService;
    }

    /// <summary>
    /// Löst die SSL-Verbindung auf
    /// </summary>
    /// <param name="sender">Aufrufendes Objekt</param>
    /// <param name="certificate">Zugehöriges Sicherheitszertifikat</param>
    /// <param name="chain">zugehörige Kette</param>
    /// <param name="sslPolicyErrors">Sicherheitslevel</param>
    /// <returns>Ob die Verbindung aufgelöst werden soll</returns>
    bool ResolveSSLConnectionCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Breche die Verbindung zum E-Mail-Server ab
    /// </summary>
    protected void Disconnect()
    {
        // Repeated calls are harmless: after the first the field is null and nothing happens.
        if (service != null)
        {
            // Disconnects with the QUIT command before disposing; the token cannot be cancelled.
            service.Disconnect(true, new CancellationToken());
            service.Dispose();
            service = null;
            // CreateConnection is called again only to obtain the provider name for the log.
            Logging.WriteInfo(ResourceText.GetString(1071984639), CreateConnection().GetProviderName());
        }
    }
}
