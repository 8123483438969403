/*
 * One import run: its file lock, item collection from evaluation variables, failure handling
 * returning an int, and Execute.
 */
using System.Collections.Generic;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;

internal interface IImportJob
{
	IFileLock GetFileLock();

	IEnumerable<IDocumentHandleProvider> CollectItems(EvaluationVars nextVars);

	int HandleFailures(IEnumerable<IFailureInfo> nextBuilds);

	void Execute();
}
