/*
 * Turns polled mail into import work: CreateVars builds and initializes the source from the
 * configuration, ExecuteRequest builds the destination for the given import settings, and
 * CreateImporterForFileImportSub converts one MailContext into an import item or a failure record.
 * When the ExtractXmlBody setting is on, each mail is first replaced by the single mail embedded
 * in it, and variables are built from that inner mail. Exceptions raised during the conversion are
 * not thrown; they come back as an ErrorResult with status 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MimeKit;


internal sealed class AttachmentExtractor : PermissionSyncTask
{
    public AttachmentExtractor(string version, IConfig config)
        : base(version, config, "DMS")
    { }

    #region Implement Abstract methods

    /// <summary>
    /// creates instance of the source object
    /// </summary>
    protected override IImportJob CreateVars(EvaluationVars localEvaluationVars)
    {
        CredRuleProvider source = new CredRuleProvider();
        // A failed Initialize returns null instead of a half-initialized source.
        if (!source.Initialize(Config, localEvaluationVars))
        {
            return null;
        }

        return source;
    }

    /// <summary>
    /// selects the destination for messages
    /// </summary>
    protected override ValueTuple<int, IFilterPipeline> ExecuteRequest(IImportJob coreSource, EvaluationVars localEvaluationVars, ImportSettings settings)
    {
        ImportTask destination = new ImportTask(settings);
        // When the section can't be applied, the tuple carries code 4 and no pipeline; on success
        // it carries code 0 and the new ImportTask.
        if (!destination.TryApplySection(Config, localEvaluationVars))
        {
            return new ValueTuple<int, IFilterPipeline>(4, null);
        }

        return new ValueTuple<int, IFilterPipeline>(0, destination);
    }


    #endregion


    #region Import

    public override void CreateImporterForFileImportSub(IDocumentHandleProvider task, out ImportItem2 information, out IFailureInfo failure)
    {
        // Both outputs start as null, so a task that is not a MailContext returns with neither an
        // item nor a failure.
        information = null;
        failure = null;

        MailContext message = task as MailContext;
        if (message == null)
            return;

        if (message.Message() != null)
        {
            try
            {
                EvaluationVars messageVariables;
                if (Config.GetBoolSetting("ExtractXmlBody", false))
                {
                    // Only attachments that are whole embedded messages (MessagePart) are counted;
                    // other attachments are ignored. Example: two such attachments throw, and none
                    // falls back to the body parts, which must then hold exactly one.
                    IEnumerable<MessagePart> attachments = message.Message().Attachments.OfType<MessagePart>();
                    if (attachments.Count() > 1)
                        throw new ArgumentException("Es dürfen nur ein XML-Dokument pro Mail verarbeitet werden.");

                    else if (attachments.Count() == 0)
                    {
                        // search in body
                        attachments = message.Message().BodyParts.OfType<MessagePart>();
                        if (attachments.Count() != 1)
                            throw new ArgumentException("Es dürfen nur ein XML-Dokument pro Mail verarbeitet werden.");
                    }

                    // The embedded message is written out and parsed again so that it replaces the
                    // outer mail; every later step sees only the inner message.
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        attachments.First().Message.WriteTo(ms);
                        // The rewind is required because WriteTo leaves the stream at its end and
                        // MimeMessage.Load reads from the current position.
                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        message.SetMessage(MimeMessage.Load(ms));
                    }
                }

                messageVariables = MailVariableBuilder.CreateMessageVariables(message.Message());

                ImportContext context = new ImportContext();
                context.SetSource(message.GetHandle());
                context.SetEntries(new List<NameValuePair>());
                context.SetVariables(new EvaluationVars());
                context.SetMessage(message.Message());

                information = BuildContext(message, context, messageVariables);
            }
            catch (Exception e)
            {
                ErrorResult error = new ErrorResult();
                error.SetMessageKey(message.GetHandle());
                error.SetStatus(3);
                // Status 3 marks the mail as failed for ProcessAttachments, which treats any
                // non-zero code as a failure and logs this text together with the exception stored
                // below.
                error.SetMessage(string.Format("Fehler beim Parsen der Mail: {0}", e.Unwrap().Message));
                error.SetKind(ResultKind.Error);
                error.SetError(e);
                failure = error;
            }
        }
        else
        {
            // A MailContext without a parsed message gets the same status 3 failure, but with no
            // exception attached.
            ErrorResult error = new ErrorResult();
            error.SetMessageKey(message.GetHandle());
            error.SetStatus(3);
            error.SetMessage(ResourceText.GetString(1071984428));
            error.SetKind(ResultKind.Error);
            failure = error;
        }
    }

    #endregion

}
