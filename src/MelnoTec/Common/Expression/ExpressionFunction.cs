/*
 * Holds a process-wide, case-insensitive table of functions with their allowed argument counts;
 * ExpressionProcessing sends each Name(args) call here and gets back its value or an
 * ExpressionException.
 */
using System;
using System.Collections.Generic;

namespace MelnoTec.Common.Expression
{
	/// <summary>
	/// Functions that expressions may call as Name(arg, …); names ignore case.
	/// </summary>
	public static class ExpressionFunction
	{
		private static readonly Dictionary<string, (Func<object[], object> Function, int MinArgs, int MaxArgs)> functions =
			new Dictionary<string, (Func<object[], object>, int, int)>(StringComparer.OrdinalIgnoreCase);

		public static void RegisterFunction(string name, Func<object[], object> function, int minArgs, int maxArgs)
		{
			// Registering a name again replaces the earlier function and bounds.
			functions[name] = (function, minArgs, maxArgs);
		}

		internal static object Call(string name, object[] args)
		{
			if (!functions.TryGetValue(name, out var entry))
			{
				throw new ExpressionException("Unknown function: " + name);
			}
			// Both bounds are inclusive: with 1 and 2, one or two arguments pass, while zero or
			// three throw.
			if (args.Length < entry.MinArgs || args.Length > entry.MaxArgs)
			{
				throw new ExpressionException(string.Format("Function {0} takes {1} to {2} arguments, got {3}", name, entry.MinArgs, entry.MaxArgs, args.Length));
			}
			return entry.Function(args);
		}
	}
}
