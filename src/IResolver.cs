/*
 * Expands a name-keyed variable set into a two-level dictionary and reports readiness through
 * IsReady.
 */
using System.Collections.Generic;
using MelnoTec.Common.Expression;

internal interface IResolver
{
	Dictionary<string, Dictionary<string, EvaluationVars>> Resolve(Dictionary<string, EvaluationVars> variables);

	bool IsReady();
}
