/*
 * Fetches messages from an IMAP source folder, hands each one to the import pipeline as a
 * MailContext, and then files every message by its result. In the default mode, successful
 * messages are moved to a target folder and failed ones to an archive folder. In delete mode,
 * successful messages are flagged and expunged. Failed messages that stay in the source folder are
 * recorded in errorItems, so later ReceiveMessages calls skip them until Execute clears the list
 * and disconnects. Configure must run first, because it creates the client, connects, resolves the
 * folders and opens the source folder read/write.
 */
using MelnoTec.BAF.Connection;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class ImapMailProcessor : MailSenderBase
{
    /// <summary>
    /// Wraps an IMAP UniqueId as the handle that travels with a message through the pipeline and
    /// comes back in IFailureInfo.GetHandle(). Equality and hashing both use only the id, so two
    /// separately created keys for the same message match in errorItems.
    /// </summary>
    private sealed class MessageKey : ArchiveItemBase
    {
        private UniqueId Id;

        internal void SetUniqueId(UniqueId value)
        {
            Id = value;
        }

        internal UniqueId GetUniqueId()
        {
            return Id;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MessageKey))
            {
                return false;

            }
            return GetUniqueId().Equals(((MessageKey)obj).GetUniqueId());
        }

        public override int GetHashCode()
        {
            return GetUniqueId().GetHashCode();
        }
    }

    private ImapClient imapClient;

    private IMailFolder sourceFolder;

    private IMailFolder successFolder;

    private IMailFolder errorFolder;

    private MailConnectionBase file;

    /// <summary>
    /// Holds messages whose processing failed and that could not be moved out of the source folder.
    /// ReceiveMessages skips these entries and widens its fetch window by their count.
    /// </summary>
    private List<MessageKey> errorItems = new List<MessageKey>();

    public ImapMailProcessor()
    {
    }

    /// <summary>
    /// Order matters here: Context must be set before GetMode is read, and the client must be
    /// connected before GetFolder, which starts from imapClient.Inbox. The success and error
    /// folders are resolved only in Default mode and stay null otherwise. Opening the source folder
    /// read/write is required for the later MoveTo, AddFlags and Expunge calls, and a weaker grant
    /// throws.
    /// </summary>
    internal override void Configure(IConfig config, EvaluationVars vars)
    {
        file = ReceiverFactory.CreateStore(config);
        file.Configure(config, ContextFlags.ReadWrite);
        ImportFolderSettings folderSettings = new ImportFolderSettings();
        folderSettings.LoadMode(config, vars);
        Context = folderSettings;
        imapClient = new ImapClient();
        Connect(imapClient);
        sourceFolder = GetFolder(folderSettings.GetSourcePath());
        successFolder = null;
        errorFolder = null;
        if (Context.GetMode() == ProcessMode.Default)
        {
            successFolder = GetFolder(folderSettings.GetTargetFolder());
            if (!string.IsNullOrEmpty(folderSettings.GetArchiveFolder()))
            {
                errorFolder = GetFolder(folderSettings.GetArchiveFolder());
            }
        }
        if (sourceFolder.Open(FolderAccess.ReadWrite) != FolderAccess.ReadWrite)
        {
            throw new Exception(tr._("Mailbox konnte nicht im Lese-/Schreibmodus geöffnet werden"));
        }
    }

    protected override MailConnectionBase CreateConnection()
    {
        return file;
    }

    /// <summary>
    /// This is a lazy iterator, so nothing is fetched until the caller enumerates it. The window is
    /// enlarged by the number of known failures so that skipped messages do not reduce the batch.
    /// For example, with 5 requested, 2 error items and 10 messages, num is 7: indices 0 to 6 are
    /// fetched, at most 2 are skipped, and at most 5 are yielded.
    /// </summary>
    internal override IEnumerable<MailContext> ReceiveMessages(int numberOfFilesToRead)
    {
        int num = Math.Min(numberOfFilesToRead + errorItems.Count, sourceFolder.Count);
        int numberOfFilesRead = 0;
        if (num > 0)
        {
            // Requests only the UniqueId for the first num messages by index. The full message is
            // downloaded per item below, and only for items that are not skipped.
            foreach (IMessageSummary item in sourceFolder.Fetch(0, num - 1, MessageSummaryItems.UniqueId))
            {
                MessageKey messageKey = new MessageKey();
                messageKey.SetUniqueId(item.UniqueId);
                if (errorItems.Any((MessageKey i) => i.Equals(messageKey)))
                {
                    continue;
                }
                numberOfFilesRead++;
                MailContext mailContext = new MailContext();
                mailContext.SetTarget(messageKey);
                mailContext.SetMessage(sourceFolder.GetMessage(item.UniqueId));
                mailContext.SetVariables(new EvaluationVars());
                yield return mailContext;
                // The break happens after the yield, so the loop stops as soon as the requested
                // count has been handed out, even if fetched summaries remain.
                if (numberOfFilesRead >= numberOfFilesToRead)
                {
                    break;
                }
            }
        }
        if (numberOfFilesRead == 0)
        {
            Logging.WriteInfo("Kein Eintrag zum Importieren im Postfach");
        }
    }

    /// <summary>
    /// Files each result according to the mode and returns the highest non-zero error code seen, or
    /// 0 when every result succeeded. Exceptions thrown while moving or deleting do not raise that
    /// code. Instead they log the exception and put the message into errorItems.
    /// </summary>
    internal override int ProcessAttachments(IEnumerable<IFailureInfo> searchResults)
    {
        int num = 0;
        int num2 = 0;
        switch (Context.GetMode())
        {
            case ProcessMode.Default:
                {
                    foreach (IFailureInfo searchResult in searchResults)
                    {
                        try
                        {
                            if (searchResult.GetErrorCode() == 0)
                            {
                                Move(searchResult, successFolder);
                                num++;
                            }
                            else
                            {
                                num2 = Math.Max(num2, searchResult.GetErrorCode());
                                if (!string.IsNullOrEmpty(searchResult.GetErrorMessage()))
                                {
                                    if (searchResult.GetException() != null)
                                    {
                                        Logging.WriteError(searchResult.GetErrorMessage(), searchResult.GetException());
                                    }
                                    else
                                    {
                                        Logging.WriteError(searchResult.GetErrorMessage());
                                    }
                                }
                                // Without an archive folder, the failed message stays in the
                                // source folder. Recording it keeps the next ReceiveMessages call
                                // from returning it again.
                                if (errorFolder != null)
                                {
                                    Move(searchResult, errorFolder);
                                }
                                else
                                {
                                    AddErrorItem(searchResult);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            AddErrorItem(searchResult);
                            Logging.WriteException(e);
                        }
                    }
                    if (num > 0)
                    {
                        Logging.WriteInfo(string.Format("{0} Mail{1} mit Erfolg importiert", num, (num != 1) ? "s" : string.Empty, (num != 1) ? " wurden" : string.Empty));
                    }
                    break;
                }
            case ProcessMode.Delete:
                {
                    foreach (IFailureInfo searchResult2 in searchResults)
                    {
                        if (searchResult2.GetErrorCode() == 0)
                        {
                            try
                            {
                                if (searchResult2.GetHandle() is MessageKey messageKey)
                                {
                                    // Deletion is done in two steps: the Deleted flag is set
                                    // silently, then only this UID is expunged, so other messages
                                    // already flagged in the folder are not removed by this call.
                                    sourceFolder.AddFlags(messageKey.GetUniqueId(), MessageFlags.Deleted, silent: true);
                                    sourceFolder.Expunge(new List<UniqueId> { messageKey.GetUniqueId() });
                                }
                                // The success count is increased whenever no exception is thrown,
                                // whether or not the handle is a MessageKey.
                                num++;
                            }
                            catch (Exception e2)
                            {
                                AddErrorItem(searchResult2);
                                Logging.WriteException(e2);
                            }
                            continue;
                        }
                        num2 = Math.Max(num2, searchResult2.GetErrorCode());
                        // In delete mode, a failed message always stays in the source folder, so
                        // it is always recorded for skipping.
                        AddErrorItem(searchResult2);
                        if (!string.IsNullOrEmpty(searchResult2.GetErrorMessage()))
                        {
                            if (searchResult2.GetException() != null)
                            {
                                Logging.WriteError(searchResult2.GetErrorMessage(), searchResult2.GetException());
                            }
                            else
                            {
                                Logging.WriteError(searchResult2.GetErrorMessage());
                            }
                        }
                    }
                    if (num > 0)
                    {
                        Logging.WriteInfo(string.Format("{0} Mail{1} mit Erfolg importiert", num, (num != 1) ? "s" : string.Empty, (num != 1) ? " wurden" : string.Empty));
                    }
                    break;
                }
        }
        return num2;
    }

    /// <summary>
    /// Ends a run: forgetting the failures lets the next connection retry them.
    /// </summary>
    internal override void Execute()
    {
        errorItems.Clear();
        Disconnect();
    }

    /// <summary>
    /// Paths are resolved relative to Inbox, one '/'-separated segment at a time. Empty segments
    /// are dropped, so "" or "/" returns Inbox itself, and "A//B" is treated like "A/B". A missing
    /// folder is reported by name, and any other failure is reported with the whole path.
    /// </summary>
    private IMailFolder GetFolder(string folderPath)
    {
        IMailFolder imailFolder = imapClient.Inbox;
        try
        {
            foreach (string subFolderName in folderPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                imailFolder = imailFolder.GetSubfolder(subFolderName);
            }
        }
        catch (FolderNotFoundException ex)
        {
            throw new Exception(tr._("IMAP Folder \"{0}\" wurde nicht gefunden", ex.FolderName));
        }
        catch
        {
            throw new Exception(tr._("IMAP Folder '{0}' konnte nicht geöffnet werden", folderPath));
        }
        return imailFolder;
    }

    /// <summary>
    /// Does nothing when the result is null or its handle is not a MessageKey.
    /// </summary>
    private void Move(IFailureInfo searchResult, IMailFolder folder)
    {
        if (searchResult != null && searchResult.GetHandle() is MessageKey messageKey)
        {
            sourceFolder.MoveTo(messageKey.GetUniqueId(), folder);
        }
    }

    private void AddErrorItem(IFailureInfo searchResult)
    {
        if (searchResult != null && searchResult.GetHandle() is MessageKey messageKey)
        {
            errorItems.Add(messageKey);
        }
    }
}
