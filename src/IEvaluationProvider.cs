/*
 * Handle provider that also exposes the evaluation variables tied to its item.
 */
using MelnoTec.Common.Expression;

internal interface IEvaluationProvider : IDocumentHandleProvider
{
	EvaluationVars GetEvaluationVars();
}
