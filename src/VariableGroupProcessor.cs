/*
 * Wraps each named variable set in its own single-entry group keyed by the same name, and always
 * reports itself ready.
 */
using System.Collections.Generic;
using MelnoTec.Common.Expression;

internal sealed class VariableGroupProcessor : IResolver {
	public VariableGroupProcessor()
	{
	}

	public Dictionary<string, Dictionary<string, EvaluationVars>> Resolve(Dictionary<string, EvaluationVars> keyValuePairs)
	{
		Dictionary<string, Dictionary<string, EvaluationVars>> dictionary = new Dictionary<string, Dictionary<string, EvaluationVars>>();
		foreach (KeyValuePair<string, EvaluationVars> keyValuePair in keyValuePairs) {
			dictionary[keyValuePair.Key] = new Dictionary<string, EvaluationVars>();
			// For example, an input of A mapped to v gives A mapped to a dictionary holding only A
			// mapped to v; the inner value is the same reference.
			dictionary[keyValuePair.Key][keyValuePair.Key] = keyValuePair.Value;
		}
		return dictionary;
	}

	public bool IsReady()
	{
		return true;
	}
}
