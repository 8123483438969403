using System;
using System.Reflection;

namespace MelnoTec.Common
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// Follows the inner exceptions of AggregateException and TargetInvocationException to the real cause.
		/// </summary>
		public static Exception Unwrap(this Exception ex)
		{
			while ((ex is AggregateException || ex is TargetInvocationException) && ex.InnerException != null)
			{
				ex = ex.InnerException;
			}
			return ex;
		}
	}
}
