/*
 * Receives mail from a POP3 server with MailKit and decides what happens to each mail after
 * import. ReceiveMessages yields mails whose UIDs are not yet remembered. ProcessAttachments, in
 * delete mode, deletes the successful mails and records the UIDs of the rest in processedUids, so
 * the next ReceiveMessages skips them; Execute clears that memory. Configure must run before
 * either call, because it creates the connection object that CreateConnection returns and the
 * Context whose mode ProcessAttachments reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MailKit;
using MailKit.Net.Pop3;


internal sealed class Pop3Receiver : MailSenderBase
{
    private MailConnectionBase _connection;
    /// <summary>
    /// UIDs that ReceiveMessages skips; only SaveUid adds to this list and only Execute empties it.
    /// </summary>
    private List<MessageUid> processedUids = new List<MessageUid>();

    public Pop3Receiver()
        : base()
    { }

    #region Internal methods

    /// <summary>
    /// This is an iterator: nothing connects until enumeration starts, the lock on the client is
    /// held across each yield, and the finally runs Disconnect when enumeration ends or the
    /// enumerator is disposed.
    /// </summary>
    internal override IEnumerable<MailContext> ReceiveMessages(int entryLimit)
    {
        try
        {
            Pop3Client server = new Pop3Client();
            Connect(server);

            // UIDs are required because they are the only key that links a fetched mail to the
            // later delete pass and to processedUids.
            if (!server.SupportsUids)
                throw new Exception(tr._("Der Server unterstützt keine UID für eMails."));

            int resultProcessed = 0;
            lock (server.SyncRoot)
            {
                // Only new mails increment resultProcessed, so at most the limit of new mails is
                // yielded; remembered UIDs are skipped without counting.
                int max = Math.Min(entryLimit, server.Count);
                // Example: with a limit of 5, three mails on the server and one UID remembered,
                // max is 3; two mails are yielded and the loop ends at the last index. A limit of
                // 0 yields nothing.
                for (int i = 0; i < server.Count && resultProcessed < max; i++)
                {
                    MessageUid uid = new MessageUid();
                    uid.SetUid(server.GetMessageUid(i));

                    if (!processedUids.Any(m => m.Equals(uid)))
                    {
                        resultProcessed++;
                        MailContext message = new MailContext();
                        message.SetTarget(uid);
                        message.SetMessage(server.GetMessage(i));
                        message.SetVariables(new EvaluationVars());
                        yield return message;
                    }
                }
            }

            // This is logged whenever no mail was yielded, whether the mailbox is empty or every
            // UID was already remembered.
            if (resultProcessed == 0)
                Logging.WriteInfo("\nMailbox is empty; no new messages\n\n");

            server = null;
        }
        finally
        {
            Disconnect();
        }
    }

    internal override void Configure(IConfig config, EvaluationVars localEvaluationVars)
    {
        _connection = ReceiverFactory.CreateStore(config);
        _connection.Configure(config, ContextFlags.Receive);
        Context = new ModeRequirement();
        Context.LoadMode(config, localEvaluationVars);
    }

    protected override MailConnectionBase CreateConnection()
    {
        return _connection;
    }

    internal override int ProcessAttachments(IEnumerable<IFailureInfo> results)
    {
        // Outside delete mode nothing is logged, deleted or remembered, and the method returns 0.
        if (Context.GetMode() == ProcessMode.Delete)
        {
            IFailureInfo[] succeeded = results.Where(r => r.GetErrorCode() == 0).ToArray();
            IFailureInfo[] failed = results.Where(r => r.GetErrorCode() != 0).ToArray();

            if (failed.Length != 0)
            {
                foreach (IFailureInfo result in failed)
                {
                    if (!string.IsNullOrEmpty(result.GetErrorMessage()))
                    {
                        if (result.GetException() != null)
                            Logging.WriteError(result.GetErrorMessage(), result.GetException());
                        else
                            Logging.WriteError(result.GetErrorMessage());
                    }
                    // A failed mail's UID is remembered, so later receive passes skip it instead
                    // of retrying it.
                    SaveUid(result);
                }
            }

            if (succeeded.Length != 0)
            {
                try
                {
                    // Deletion uses a fresh connection, so message indexes are read again and
                    // matched by UID instead of being reused from the receive pass.
                    Pop3Client server = new Pop3Client();
                    Connect(server);

                    List<int> messagesToDelete = new List<int>();
                    List<IFailureInfo> pending = succeeded.ToList();
                    int deletedCount;
                    lock (server.SyncRoot)
                    {
                        for (int i = 0; i < server.Count && pending.Count > 0; i++)
                        {
                            MessageUid uid = new MessageUid();
                            uid.SetUid(server.GetMessageUid(i));

                            // Each result is removed from pending once it is matched, so each UID
                            // is deleted once and the loop stops early when all have been found.
                            IFailureInfo match = pending.FirstOrDefault(r => r.GetHandle().Equals(uid));
                            if (match != null)
                            {
                                pending.Remove(match);
                                messagesToDelete.Add(i);
                            }
                        }

                        if (messagesToDelete.Count > 0)
                            server.DeleteMessages(messagesToDelete);

                        // Successful results whose UID was not found on the server are remembered
                        // instead of deleted.
                        foreach (IFailureInfo result in pending)
                            SaveUid(result);
                    }

                    deletedCount = messagesToDelete.Count;
                    if (deletedCount > 0)
                        Logging.WriteInfo(string.Format(ResourceText.GetString(1071981340), deletedCount,
                            deletedCount == 1 ? string.Empty : ResourceText.GetString(1071982617),
                            deletedCount == 1 ? string.Empty : ResourceText.GetString(1071982609)));
                }
                catch (Exception)
                {
                    // If deletion fails, every successful UID is remembered so those mails are
                    // skipped until Execute clears the list, and the exception is rethrown.
                    foreach (IFailureInfo result in succeeded)
                        SaveUid(result);
                    throw;
                }
                finally
                {
                    Disconnect();
                }
            }
        }

        return 0;
    }

    internal override void Execute()
    {
        // Forgets all remembered UIDs, so mails still on the server are received again on the next
        // pass.
        processedUids.Clear();
        Disconnect();
    }
    #endregion


    #region Helper Private methods

    private void SaveUid(IFailureInfo result)
    {
        if (result == null)
            return;
        // Handles of any other type are ignored, so only MessageUid handles are remembered.
        MessageUid uid = result.GetHandle() as MessageUid;
        if (uid != null)
            processedUids.Add(uid);

    }
    #endregion


    private sealed class MessageUid : ArchiveItemBase
    {
        private string _uid;

        public MessageUid()
        {
        }

        internal string GetUid()
        {
            return _uid;
        }

        internal void SetUid(string uid)
        {
            _uid = uid;
        }

        /// <summary>
        /// Two UIDs are equal when their strings are equal (ordinal and case-sensitive);
        /// GetHashCode uses the same string, so equal instances hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            MessageUid other = obj as MessageUid;
            if (other == null)
                return false;
            return GetUid().Equals(other.GetUid());
        }

        public override int GetHashCode()
        {
            return GetUid().GetHashCode();
        }
    }
}
