/*
 * Configures a mail-file import task and turns each mail file entry into an import item. One
 * boolean config setting, read both in ExecuteRequest and in CreateImporterForFileImportSub, picks
 * between two paths. When it is set, the mail's single embedded message is unpacked into an
 * ImportContext that ImportTask processes; otherwise the mail itself becomes a ProcessingContext
 * handled by FileImportProcessor. Because both methods read the same setting with the same
 * default, the item type matches the processor chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;
using MimeKit;
using WeldaVik;

internal sealed class MailFileImporter : PermissionSyncTask
{
    public MailFileImporter(string name, IConfig config) : base(name, config, ResourceText.GetString(1071984894))
    {
    }

    /// <summary>
    /// Returns null when the initializer cannot be configured from this task's config and vars.
    /// </summary>
    protected override IImportJob CreateVars(EvaluationVars vars)
    {
        ProviderInitializer initializer = new ProviderInitializer();
        if (!initializer.Configure(Config, vars))
        {
            return null;
        }
        return initializer;
    }

    /// <summary>
    /// Returns status 4 with no pipeline when the chosen processor's section cannot be applied, and
    /// 0 with the processor otherwise. File dates are never passed on this path.
    /// </summary>
    protected override (int, IFilterPipeline) ExecuteRequest(IImportJob job, EvaluationVars vars, ImportSettings settings)
    {
        if (IConfigExt.GetBoolSetting(Config, ResourceText.GetString(1071985429), false))
        {
            ImportTask task = new ImportTask(settings);
            if (!task.TryApplySection(Config, vars))
            {
                return (4, null);
            }
            return (0, task);
        }
        FileImportProcessor processor = new FileImportProcessor(job.GetFileLock(), settings, false);
        if (!processor.TryApplySection(Config, vars))
        {
            return (4, null);
        }
        return (0, processor);
    }

    public override void CreateImporterForFileImportSub(IDocumentHandleProvider provider, out ImportItem2 item, out IFailureInfo failure)
    {
        item = null;
        failure = null;
        // A provider that is not an ExpressionEntry leaves both item and failure null.
        ExpressionEntry entry = provider as ExpressionEntry;
        if (entry == null)
        {
            return;
        }
        Logging.WriteInfo(ResourceText.GetString(1071987074), entry.GetLabel());
        // The entry label serves as the file path, both for the existence check and for opening
        // the file.
        if (File.Exists(entry.GetLabel()))
        {
            try
            {
                EvaluationVars mailVars;
                using (Stream stream = entry.GetContext().GetFileLock().OpenFile(entry.GetLabel()))
                {
                    MimeMessage message = MimeMessage.Load(stream);
                    // Exactly one embedded message is required. More than one message attachment
                    // throws; with none, the body parts must hold exactly one, so zero attachments
                    // and two message body parts also throw.
                    if (IConfigExt.GetBoolSetting(Config, ResourceText.GetString(1071985429), false))
                    {
                        // Die eingebettete Nachricht verwenden
                        IEnumerable<MessagePart> parts = message.Attachments.OfType<MessagePart>();
                        if (parts.Count() > 1)
                        {
                            throw new ArgumentException(ResourceText.GetString(1071985484));
                        }
                        if (parts.Count() == 0)
                        {
                            parts = message.BodyParts.OfType<MessagePart>();
                            if (parts.Count() != 1)
                            {
                                throw new ArgumentException(ResourceText.GetString(1071985484));
                            }
                        }
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            // The embedded message is serialized and parsed again, so the
                            // variables and the context come from the inner mail, not the outer
                            // wrapper.
                            parts.First().Message.WriteTo(buffer);
                            buffer.Seek(0L, SeekOrigin.Begin);
                            message = MimeMessage.Load(buffer);
                        }
                        mailVars = MailVariableBuilder.CreateMessageVariables(message);
                        ImportContext context = new ImportContext();
                        context.SetSource(entry.GetHandle());
                        context.SetEntries(new List<NameValuePair>());
                        context.SetVariables(new EvaluationVars());
                        context.SetMessage(message);
                        item = BuildContext(entry, context, mailVars);
                    }
                    else
                    {
                        mailVars = MailVariableBuilder.CreateMessageVariables(message);
                        ProcessingContext context = new ProcessingContext();
                        context.SetTarget(entry.GetHandle());
                        context.SetItems(new List<NameValuePair>());
                        context.SetVariables(new EvaluationVars());
                        item = BuildContext(entry, context, mailVars);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure while opening or parsing becomes a warning, with status 7 for a
                // locked file and 3 otherwise; item stays null.
                ErrorResult error = new ErrorResult();
                error.SetMessageKey(entry.GetHandle());
                error.SetStatus(exc is FileLockedException ? 7 : 3);
                error.SetMessage(string.Format(ResourceText.GetString(1071987193), entry.GetLabel(), exc.Unwrap().Message));
                error.SetKind(ResultKind.Warning);
                error.SetError(exc);
                failure = error;
            }
        }
        else
        {
            // A missing file yields a warning result and no item.
            ErrorResult notFound = new ErrorResult();
            notFound.SetMessageKey(entry.GetHandle());
            notFound.SetStatus(3);
            notFound.SetMessage(string.Format(ResourceText.GetString(1071987671), entry.GetLabel()));
            notFound.SetKind(ResultKind.Warning);
            failure = notFound;
        }
    }
}
