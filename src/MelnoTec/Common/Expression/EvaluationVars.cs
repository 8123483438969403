using System;
using System.Collections.Generic;

namespace MelnoTec.Common.Expression
{
	/// <summary>
	/// Variables for expressions; names ignore case.
	/// </summary>
	public class EvaluationVars : Dictionary<string, object>
	{
		public EvaluationVars()
			: base(StringComparer.OrdinalIgnoreCase)
		{
		}

		public EvaluationVars(IDictionary<string, object> other)
			: base(other, StringComparer.OrdinalIgnoreCase)
		{
		}
	}
}
