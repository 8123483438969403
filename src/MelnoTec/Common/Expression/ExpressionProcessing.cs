/*
 * Expands ${…} placeholders with a small recursive descent parser that walks the text through one
 * position index, passed by ref to every helper so each resumes where the last stopped. Process
 * copies literal text, parses after each "${" and requires a closing "}". ParseExpression reads a
 * first value, then loops over trailing method calls and indexes, recursing for arguments and
 * index expressions. Functions come from ExpressionFunction, methods are found by reflection, and
 * failures while parsing or evaluating surface as ExpressionException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MelnoTec.Common.Expression
{
	/// <summary>
	/// Replaces each ${…} in a text by the value of the expression inside. An expression is a variable,
	/// a digit token (variable of that name, else a number), a "string", a function call Name(args),
	/// followed by any number of method calls .Name(args) and indexes [expr].
	/// </summary>
	public static class ExpressionProcessing
	{
		public static string[] Process(string[] expressions, EvaluationVars vars)
		{
			return expressions.Select(e => Process(e, vars)).ToArray();
		}

		public static string Process(string expression, EvaluationVars vars)
		{
			// Null and empty text are returned as they are.
			if (string.IsNullOrEmpty(expression))
			{
				return expression;
			}
			var result = new StringBuilder();
			int pos = 0;
			int start;
			// Example: "a${x}b" with x = 5 copies "a", parses x from index 3, consumes "}" at 4,
			// then copies "b", giving "a5b"; a "}" without "${" stays literal.
			while ((start = expression.IndexOf("${", pos, StringComparison.Ordinal)) >= 0)
			{
				result.Append(expression, pos, start - pos);
				pos = start + 2;
				object value;
				try
				{
					value = ParseExpression(expression, ref pos, vars);
				}
				catch (Exception e) when (!(e is ExpressionException))
				{
					// Reflection wraps what the called method throws.
					Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
					// If the reflected method itself threw an ExpressionException it is rethrown
					// as is; other errors are wrapped with the cause kept as inner exception.
					throw inner as ExpressionException ?? new ExpressionException("Evaluating expression failed: " + inner.Message, inner);
				}
				Expect(expression, ref pos, '}');
				// A null value adds nothing to the text.
				result.Append(value?.ToString());
			}
			result.Append(expression, pos, expression.Length - pos);
			return result.ToString();
		}

		private static object ParseExpression(string s, ref int p, EvaluationVars vars)
		{
			SkipSpaces(s, ref p);
			if (p >= s.Length)
			{
				throw new ExpressionException("Unexpected end of expression in: " + s);
			}
			object value;
			if (s[p] == '"')
			{
				value = ParseString(s, ref p);
			}
			else if (IsNameChar(s[p]))
			{
				string name = ParseName(s, ref p);
				SkipSpaces(s, ref p);
				// A name followed by "(", even after spaces, is always a function call and never a
				// variable lookup.
				if (p < s.Length && s[p] == '(')
				{
					value = ExpressionFunction.Call(name, ParseArguments(s, ref p, vars));
				}
				else if (vars == null || !vars.TryGetValue(name, out value))
				{
					if (!name.All(c => c >= '0' && c <= '9'))
					{
						throw new ExpressionException("Unknown variable: " + name);
					}
					// NumberStyles.None takes plain digits only; a run too large for long, such as
					// twenty 9s, stays a string.
					value = long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out long number) ? number : (object)name;
				}
			}
			else
			{
				throw new ExpressionException(string.Format("Unexpected character '{0}' at position {1} in: {2}", s[p], p, s));
			}
			while (true)
			{
				SkipSpaces(s, ref p);
				if (p < s.Length && s[p] == '.')
				{
					p++;
					SkipSpaces(s, ref p);
					string member = ParseName(s, ref p);
					// A member without parentheses fails, because ParseArguments demands "(".
					value = CallMethod(value, member, ParseArguments(s, ref p, vars));
				}
				else if (p < s.Length && s[p] == '[')
				{
					p++;
					object index = ParseExpression(s, ref p, vars);
					Expect(s, ref p, ']');
					// The value must implement IList; the index is converted to int, so a long
					// from a digit token such as 2 works.
					value = ((IList)value)[Convert.ToInt32(index, CultureInfo.InvariantCulture)];
				}
				else
				{
					return value;
				}
			}
		}

		// Reads (arg, …) and returns after the closing ')'.
		private static object[] ParseArguments(string s, ref int p, EvaluationVars vars)
		{
			var args = new List<object>();
			Expect(s, ref p, '(');
			SkipSpaces(s, ref p);
			// Empty parentheses give no arguments; "f(a,)" fails because ParseExpression then
			// meets ")".
			if (p < s.Length && s[p] == ')')
			{
				p++;
				return args.ToArray();
			}
			while (true)
			{
				args.Add(ParseExpression(s, ref p, vars));
				SkipSpaces(s, ref p);
				if (p < s.Length && s[p] == ',')
				{
					p++;
					continue;
				}
				Expect(s, ref p, ')');
				return args.ToArray();
			}
		}

		private static object CallMethod(object target, string name, object[] args)
		{
			if (target == null)
			{
				throw new ExpressionException("Cannot call " + name + " on a null value");
			}
			// The first public method with a case-insensitive name match and the same parameter
			// count wins; argument types are not compared here, so a mismatch makes Invoke throw,
			// which Process wraps.
			MethodInfo method = target.GetType().GetMethods()
				.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length);
			if (method == null)
			{
				throw new ExpressionException(string.Format("Unknown method {0} with {1} arguments on {2}", name, args.Length, target.GetType().Name));
			}
			return method.Invoke(target, args);
		}

		// p is at the opening quote; \x gives x.
		private static string ParseString(string s, ref int p)
		{
			var text = new StringBuilder();
			for (p++; p < s.Length; p++)
			{
				if (s[p] == '"')
				{
					p++;
					return text.ToString();
				}
				// Example: "a\"b" yields a"b. A backslash as the last character is kept, and the
				// string then counts as unclosed.
				if (s[p] == '\\' && p + 1 < s.Length)
				{
					p++;
				}
				text.Append(s[p]);
			}
			throw new ExpressionException("Unclosed string in: " + s);
		}

		private static string ParseName(string s, ref int p)
		{
			int start = p;
			while (p < s.Length && IsNameChar(s[p]))
			{
				p++;
			}
			if (p == start)
			{
				throw new ExpressionException(string.Format("Name expected at position {0} in: {1}", p, s));
			}
			return s.Substring(start, p - start);
		}

		private static bool IsNameChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_';
		}

		private static void SkipSpaces(string s, ref int p)
		{
			while (p < s.Length && char.IsWhiteSpace(s[p]))
			{
				p++;
			}
		}

		/// <summary>
		/// Spaces before the expected character are skipped, so "${ x }" parses.
		/// </summary>
		private static void Expect(string s, ref int p, char c)
		{
			SkipSpaces(s, ref p);
			if (p >= s.Length || s[p] != c)
			{
				throw new ExpressionException(string.Format("'{0}' expected at position {1} in: {2}", c, p, s));
			}
			p++;
		}
	}
}
