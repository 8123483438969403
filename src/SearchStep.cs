/*
 * Configures a logging import step. CreateVars builds and configures a FileArchiver as the job.
 * CreatePipeline picks the entry provider for that job from the connection settings.
 * CreateImporterForFileImportSub turns each file entry into a ProcessingContext, or into an
 * ErrorResult when the file is missing or cannot be opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using MelnoTec.ERP.Util;

internal sealed class SearchStep : SettingsProviderBase
{
	public SearchStep(string faxPath, IConfig config)
		: base(faxPath, config, "Protokolieren")
	{
	}

	protected override IImportJob CreateVars(EvaluationVars vars)
	{
		FileArchiver fileArchiver = new FileArchiver();
		// Returns null when configuration fails, and the caller must treat that as no job.
		if (!fileArchiver.Configure(Config, vars))
		{
			return null;
		}
		return fileArchiver;
	}

	/// <summary>
	/// Returns a status and a pipeline: (0, provider) on success, and (4, null) when the section
	/// cannot be applied or any exception occurs.
	/// </summary>
	protected override (int, IFilterPipeline) CreatePipeline(IImportJob job, EvaluationVars vars)
	{
		EntryNameProviderBase entryNameProvider = null;
		try
		{
			bool isFileUri = ImportRunBase.IsFileUri(Config);
			CheckSetting(true);
			// FileImportProcessor is used only for non-file URIs when the current DMS connection
			// lacks the NO_DATE_COMPARISON_ON_SEARCH_EXPRESSION permission. File URIs and
			// connections with that permission get FileImportValidationStep instead.
			if (!isFileUri && !Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentDmsConnection().Configuration.Permissions.Contains(DMSConnection.NO_DATE_COMPARISON_ON_SEARCH_EXPRESSION))
			{
				entryNameProvider = new FileImportProcessor(job.GetFileLock(), null, true);
			}
			else
			{
				entryNameProvider = new FileImportValidationStep(job.GetFileLock());
			}
			if (!entryNameProvider.TryApplySection(Config, vars))
			{
				return (4, null);
			}
		}
		catch (Exception ex)
		{
			Logging.WriteError("Ordner konnte nicht geöffnet werden", ex);
			return (4, null);
		}
		return (0, entryNameProvider);
	}

	/// <summary>
	/// Both outputs stay null for handles that are not an ExpressionEntry. Otherwise exactly one of
	/// them is set.
	/// </summary>
	public override void CreateImporterForFileImportSub(IDocumentHandleProvider import, out ImportItem2 file, out IFailureInfo fileError)
	{
		file = null;
		fileError = null;
		if (!(import is ExpressionEntry entry))
		{
			return;
		}
		Logging.WriteInfo("Importiere Datei: {0}", entry.GetLabel());
		if (System.IO.File.Exists(entry.GetLabel()))
		{
			try
			{
				// The file is opened through the job's file lock and closed right away, only to
				// check that it is accessible before the context is built.
				using (entry.GetContext().GetFileLock().OpenFile(entry.GetLabel()))
				{
				}
				ProcessingContext processingContext = new ProcessingContext();
				processingContext.SetTarget(entry.GetHandle());
				processingContext.SetItems(new List<NameValuePair>());
				processingContext.SetVariables(new EvaluationVars());
				// The context gets its own EvaluationVars, filled from the entry, and clones of
				// the shared entries, so later changes do not write back into the shared list.
				foreach (KeyValuePair<string, object> item in entry.GetEvaluationVars())
				{
					HelperExtensions.SetVar(processingContext.GetEvaluationVars(), item.Key, item.Value);
				}
				foreach (NameValuePair value in entries)
				{
					processingContext.GetRecords().Add((NameValuePair)value.Clone());
				}
				file = processingContext;
			}
			catch (Exception ex)
			{
				ErrorResult errorResult = new ErrorResult();
				errorResult.SetMessageKey(entry.GetHandle());
				// Status 7 marks a locked file, and status 3 marks any other open failure. The
				// message uses the unwrapped inner exception, while the original exception is kept
				// for logging.
				errorResult.SetStatus(ex is FileLockedException ? 7 : 3);
				errorResult.SetMessage($"Fehler beim Öffnen der Datei \"{entry.GetLabel()}\": {ExceptionExtensions.Unwrap(ex).Message}");
				errorResult.SetKind(ResultKind.Error);
				errorResult.SetError(ex);
				fileError = errorResult;
			}
		}
		else
		{
			// A missing file also gets status 3, but it carries no exception.
			ErrorResult errorResult2 = new ErrorResult();
			errorResult2.SetMessageKey(entry.GetHandle());
			errorResult2.SetStatus(3);
			errorResult2.SetMessage($"Datei \"{entry.GetLabel()}\" existiert nicht");
			errorResult2.SetKind(ResultKind.Error);
			fileError = errorResult2;
		}
	}
}
