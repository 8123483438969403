using System;

namespace MelnoTec.Common.Expression
{
	/// <summary>
	/// Raised for unknown names, bad syntax or failed evaluation of an expression.
	/// </summary>
	public class ExpressionException : Exception
	{
		public ExpressionException(string message)
			: base(message)
		{
		}

		public ExpressionException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
