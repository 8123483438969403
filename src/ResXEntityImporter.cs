/*
 * Sends the entity collections of every ResourceGroup in one batch to the current ERP connection
 * and reports one result per group. Each collection is added to a temporary import file under a
 * fresh transfer id, and the handle-to-id pairs are remembered. The file is saved, disposed, then
 * streamed to the import, and it is deleted afterwards even on failure. The returned results are
 * matched back to groups by transfer id. IsEligible accepts every configuration.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using MelnoTec.Common;
using MelnoTec.Common.Expression;

internal sealed class ResXEntityImporter : IFilterPipeline {
	public ResXEntityImporter()
	{
	}

	public bool IsEligible(IConfig config, EvaluationVars variables)
	{
		return true;
	}

	public IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> results)
	{
		List<IFailureInfo> responses = new List<IFailureInfo>();
		List<KeyValuePair<ArchiveItemBase, string>> idRelation = new List<KeyValuePair<ArchiveItemBase, string>>();
		// Starts empty so the matching step below works when the import returns null.
		MelnoTec.ERP.Connection.ResXImportResult[] resultsERP = new MelnoTec.ERP.Connection.ResXImportResult[0];
		MelnoTec.Common.ResXImport.ResXImportFile importFile = null;
		// GetTempFileName creates an empty file that SaveTo then overwrites.
		string path = Path.GetTempFileName();
		try {
			try {
				importFile = new MelnoTec.Common.ResXImport.ResXImportFile();
				foreach (ResourceGroup group in results.OfType<ResourceGroup>()) {
					foreach (MelnoTec.ERP.Util.ResXImportEntityCollection collection in group.GetEntityCollections()) {
						string transferId = Guid.NewGuid().ToString();
						// The group handle is stored with each transfer id. A group with several
						// collections gets several ids; the group reports the first one that did
						// not succeed, or a successful one.
						idRelation.Add(new KeyValuePair<ArchiveItemBase, string>(group.GetHandle(), transferId));
						importFile.AddEntities(transferId, collection.Entities.ToArray<MelnoTec.Common.ResXImport.ResXImportEntity>(), collection.Data);
					}
				}
				importFile.SaveTo(path);
			}
			finally {
				if (importFile != null) {
					// The import file is disposed before the saved file is opened for the import,
					// with listeners suspended during disposal.
					ListenerSuspender.RunWithoutListeners(() => importFile.Dispose());
				}
			}
			// The call blocks until the ERP import finishes. Its exceptions leave Filter after the
			// temp file is removed, and no results are produced.
			resultsERP = this.RunImport(path);
			if (resultsERP == null) {
				resultsERP = new MelnoTec.ERP.Connection.ResXImportResult[0];
			}
		}
		finally {
			// A failure to delete the temp file is swallowed so it cannot replace the import
			// outcome or an earlier exception.
			try {
				if (File.Exists(path)) {
					File.Delete(path);
				}
			} catch {
			}
		}
		foreach (ResourceGroup entity in results.OfType<ResourceGroup>()) {
			// Handles are matched by reference, and OrderBy on the success test puts false first
			// while keeping insertion order. A group with no collections gets no id and falls to
			// the missing branch.
			string transactionId = idRelation.Where(x => ReferenceEquals(x.Key, entity.GetHandle())).Select(x => x.Value)
				.OrderBy(id => resultsERP.Any(x => string.Equals(x.TransactionId, id) && x.Type == (MelnoTec.ERP.Connection.RequestResultType)0)).FirstOrDefault();
			if (!string.IsNullOrWhiteSpace(transactionId)) {
				MelnoTec.ERP.Connection.ResXImportResult result = resultsERP.FirstOrDefault(x => string.Equals(x.TransactionId, transactionId));
				// An id was sent but the import returned no result for it.
				if (result == null) {
					ErrorResult error = new ErrorResult();
					error.SetMessageKey(entity.GetHandle());
					error.SetStatus(3);
					error.SetMessage(string.Format(ResourceText.GetString(1071973761)));
					error.SetKind(ResultKind.Error);
					responses.Add(error);
				} else if (result.Type == (MelnoTec.ERP.Connection.RequestResultType)0) {
					ErrorResult success = new ErrorResult();
					success.SetMessageKey(entity.GetHandle());
					success.SetStatus(0);
					success.SetMessage(string.Format(ResourceText.GetString(1071987144)));
					success.SetKind(ResultKind.Success);
					responses.Add(success);
				} else {
					ErrorResult failure = new ErrorResult();
					failure.SetMessageKey(entity.GetHandle());
					failure.SetStatus(3);
					// Uses the innermost exception's message when there is one, otherwise a
					// resource text.
					failure.SetMessage(result.Exception != null ? result.Exception.Unwrap().Message : ResourceText.GetString(1071973852));
					failure.SetKind(ResultKind.Error);
					failure.SetError(result.Exception);
					responses.Add(failure);
				}
			} else {
				ErrorResult missing = new ErrorResult();
				missing.SetMessageKey(entity.GetHandle());
				missing.SetStatus(3);
				missing.SetMessage(string.Format(ResourceText.GetString(1071973397)));
				missing.SetKind(ResultKind.Error);
				responses.Add(missing);
			}
		}
		return responses;
	}

	private MelnoTec.ERP.Connection.ResXImportResult[] RunImport(string dataFile)
	{
		// Wait wraps a failed task's exception in an AggregateException, and the stream stays open
		// until the result is read.
		using (FileStream stream = new FileStream(dataFile, FileMode.Open)) {
			Task<MelnoTec.ERP.Connection.ResXImportResult[]> task = Singleton<ConnectionManager, ConnectionManager>.Instance.CurrentErpConnection().ImportEntities(stream, Singleton<DummyProgressStatus, DummyProgressStatus>.Instance);
			task.Wait();
			return task.Result;
		}
	}
}
