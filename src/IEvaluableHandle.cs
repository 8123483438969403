/*
 * Import item with a handle that also exposes evaluation variables and name-value records.
 */
using System.Collections.Generic;
using MelnoTec.Common.Expression;

internal interface IEvaluableHandle : ImportItem2, IDocumentHandleProvider
{
	EvaluationVars GetEvaluationVars();

	IList<NameValuePair> GetRecords();
}
