/*
 * Picks the receiver and connection implementations from two configuration settings, comparing
 * each lowercased setting with resource texts and throwing when no choice matches.
 */
using System;

using MelnoTec.Common;


internal static class ReceiverFactory
{
    internal static MailSenderBase CreateReceiver(IConfig config)
    {
        // The fallback passed to GetStringSetting is the same text as the first choice; because
        // the setting is lowercased, a match requires lowercase resource texts.
        string selectedReceiver = config.GetStringSetting(ResourceText.GetString(1071984278), ResourceText.GetString(1071984301)).ToLowerInvariant();

        if (selectedReceiver == ResourceText.GetString(1071984301))
            return new ImapMailProcessor();
        if (selectedReceiver == ResourceText.GetString(1071984288))
            return new Pop3Receiver();

        throw new Exception(tr._("Es wurde kein gültiges TaskProvider-Objekt gefunden!"));
    }

    internal static MailConnectionBase CreateStore(IConfig config)
    {
        string selectedStore = config.GetStringSetting(ResourceText.GetString(1071984360), ResourceText.GetString(1071984383)).ToLowerInvariant();

        if (selectedStore == ResourceText.GetString(1071984383))
            return new MailServerSettings();
        if (selectedStore == ResourceText.GetString(1071984371))
            return new OAuthMailConnector();

        throw new Exception(tr._(ResourceText.GetString(1071982851)));
    }
}
