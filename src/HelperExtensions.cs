/*
 * Two extension helpers: SetVar adds or overwrites a named value in EvaluationVars, used as a
 * Dictionary<string, object>. TrimTrailingSeparators strips every trailing platform separator, so
 * A/B// becomes A/B.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelnoTec.Common.Expression;

internal static class HelperExtensions
{
    public static void SetVar(this EvaluationVars vars, string name, object value)
    {
        Dictionary<string, object> values = vars;

        if (!values.ContainsKey(name))
        {
            values.Add(name, value);
            return;
        }

        values[name] = value;
    }

    public static string TrimTrailingSeparators(this string value)
    {
        return value.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
    }
}
